/*
 * Turns a loaded picture into a paint-by-number. CreatePBN_Click asks for a complexity, shows a
 * progress window on its own thread and runs StartCreatingPBN. That pass flood-fills pixels into
 * cells of similar colour, merges cells in several passes, clusters the cell colours with k-means
 * and paints the result. EdgeDetect then draws grey borders and one number label per region, and a
 * click fills a region when the selected button has its colour number. Every pass shares allCells
 * (pixel lists per cell), allPixelCellNums (cell number per pixel), which must agree, and
 * pixelMeanColor indexed by those numbers, so each merge is followed by renumbering and new means.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace PaintbyNumber
{
    /// <summary>
    /// Interaction logic for PaintbyNumber.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Source picture; StartCreatingPBN reads its pixel size and, after conversion to Bgra32,
        /// its pixels.
        /// </summary>
        private BitmapImage originalImage;
        /// <summary>
        /// Name of the opened file without folder or extension; it prefixes the PNG copy and the
        /// Colors.txt list written to saveFilePath.
        /// </summary>
        private string FILENAME;

        /// <summary>
        /// Outline picture built by EdgeDetect: white inside cells, grey on borders.
        /// </summary>
        private WriteableBitmap edgePBNImage;

        /// <summary>
        /// Colour number of the selected button, parsed from its content. ColorRegion_Click fills a
        /// region only when the region's colour number equals it, and the next selection uses it to
        /// find and restore button btn&lt;number&gt;.
        /// </summary>
        private int colorButtonNumber;
        /// <summary>
        /// Set once every region of finalAllCells has been filled, after which clicks on the
        /// picture do nothing; EdgeDetect clears it for each new build.
        /// </summary>
        private bool COLORINGDONE;
        /// <summary>
        /// One flag per region, in finalAllCells order, so a region is filled and counted in
        /// CELLSCOLOREDIN at most once.
        /// </summary>
        private bool[] regionColored;

        // Variables for blob labels
        public struct LabelLocation
        {
            /// <summary>
            /// Colour number shown in the label, taken from allPixelCellNums after
            /// FinalUpdateAllCells, not the region index.
            /// </summary>
            public int cellnumber;
            /// <summary>
            /// Label anchor in image pixel coordinates; EdgeDetect scales it to display
            /// coordinates.
            /// </summary>
            public int X;
            public int Y;
        }
        /// <summary>
        /// Built in finalAllCells order, so the label made for entry i is registered as "text" + i
        /// and ColorRegion_Click can remove it by region index.
        /// </summary>
        private List<LabelLocation> Labels;

        /// <summary>
        /// BGRA bytes [y, x, channel] of the shown outline picture; filled regions are written into
        /// it so earlier fills stay visible after later ones.
        /// </summary>
        private byte[,,] allEdgePixels;
        /// <summary>
        /// Neighbour lists recorded during the first sweep of MergeToCellsWanted, one per cell
        /// visited, without the neighbour that cell absorbed.
        /// </summary>
        private List<List<int>> allNeighbourCells;
        /// <summary>
        /// Cell number of every pixel [y, x], -1 until FloodFill claims it. Merges write the new
        /// owner here as they move pixels, and UpdateAllCells and FinalUpdateAllCells rewrite it so
        /// a pixel's number equals the index of its list in allCells.
        /// </summary>
        private int[,] allPixelCellNums;
        /// <summary>
        /// Source pixels as BGRA bytes [y, x, channel], filled once per build; colour distances and
        /// means are taken from it until CreateImage overwrites it with each pixel's final colour.
        /// </summary>
        private byte[,,] allOriginalPixels;
        /// <summary>
        /// Value type, so pushing it onto a stack or adding it to a list stores a copy, and
        /// Contains and FindIndex match on equal X and Y.
        /// </summary>
        public struct Pixel
        {
            public int X;
            public int Y;
        }
        /// <summary>
        /// One pixel list per cell. Merges empty a list instead of removing it so indices keep
        /// matching allPixelCellNums; only UpdateAllCells and FinalUpdateAllCells drop empty lists
        /// and renumber.
        /// </summary>
        private List<List<Pixel>> allCells;
        /// <summary>
        /// Region pixel lists copied before CalculateFinalCellNumbers joins same-coloured cells, so
        /// each region keeps its own label and is filled on its own even when it shares a colour
        /// number with others.
        /// </summary>
        private List<List<Pixel>> finalAllCells;
        /// <summary>
        /// Mean colour per cell number as blue, green, red. It has width × height × 4 rows, at
        /// least as many as FloodFill can make cells, since every cell holds a pixel. A row is
        /// valid only for the numbering in force when it was written.
        /// </summary>
        private byte[,] pixelMeanColor;

        /// <summary>
        /// Full-colour result written by CreateImage; ColorRegion_Click later reuses this bitmap to
        /// show the outline with filled regions.
        /// </summary>
        private WriteableBitmap colorPBNImage;

        /// <summary>
        /// Pixel size of the loaded picture; every per-pixel array and loop bound comes from these
        /// two values.
        /// </summary>
        private int origPixelHeight;
        private int origPixelWidth;

        /// <summary>
        /// Set from the complexity choice before the build and replaced afterwards by the number of
        /// colours left, which decides how many buttons are shown.
        /// </summary>
        private int NumColorsWanted;
        /// <summary>
        /// Target number of cells; MergeSmallCells stops at it and MergeToCellsWanted stops at 1.5
        /// times it.
        /// </summary>
        private int NumCellsWanted;

        /// <summary>
        /// Number of non-empty cells, set by FloodFill and lowered by one per absorbed cell; the
        /// merge passes compare it with their targets.
        /// </summary>
        private int CurrCellCount;

        /// <summary>
        /// Progress window owned by the thread started in ProgressBarStart, so this thread has to
        /// go through that window's Dispatcher to close it.
        /// </summary>
        private ProgressWindow window;
        /// <summary>
        /// Signalled by the progress thread once its window exists; ProgressBarStart blocks on it.
        /// </summary>
        private AutoResetEvent progressWindowShown = new AutoResetEvent(false);

        /// <summary>
        /// Stays false until a colour is picked; until then clicks on the picture do nothing and
        /// there is no previous button to restore.
        /// </summary>
        private bool colorButtonClicked = false;
        /// <summary>
        /// Number of regions filled so far; reaching finalAllCells.Count ends colouring.
        /// </summary>
        private int CELLSCOLOREDIN = 0;

        /// <summary>
        /// A pixel joins a flood-filled cell only while its truncated BGR distance from the seed
        /// pixel is below this. With seed (100,100,100), (105,105,105) gives sqrt(75) = 8 and
        /// joins, while (106,106,106) gives sqrt(108) = 10 and does not.
        /// </summary>
        private int FLOOD_FILL_TOLERANCE = 10;
        /// <summary>
        /// MergeSmallCells raises its size cut-off up to 29, so cells of up to 28 pixels can be
        /// absorbed.
        /// </summary>
        private int SMALL_CELL_THRESHOLD = 30;
        /// <summary>
        /// Neighbouring cells whose mean colours are closer than this merge in MergeLikeColorCells;
        /// means (100,100,100) and (103,102,101) are sqrt(14) = 3 apart and merge.
        /// </summary>
        private int CLOSE_CELL_TOLERANCE = 5;
        /// <summary>
        /// MergeToCellsWanted stops once the cell count reaches this multiple of the target, for
        /// example 40 × 1.5 = 60 cells at Beginner.
        /// </summary>
        private double FIRST_PASS_N_RATIO = 1.5;
        /// <summary>
        /// Number of random restarts of k-means; the clustering with the lowest score over all of
        /// them is kept.
        /// </summary>
        private int K_MEANS_TRIALS = 30;
        /// <summary>
        /// Markers for the visited array and for allPixelCellNums during FloodFill.
        /// </summary>
        private int VISITEDPIXEL = 1;
        private int UNVISITEDPIXEL = 0;
        private int PIXELNOTINCELL = -1;

        /// <summary>
        /// Suffix for the PNG copy; reset to 0 on each build, so the copy is always FILENAME0.png
        /// and replaces the previous one.
        /// </summary>
        private int saveImageNumber = 0;

        /// <summary>
        /// Encoder for the copy of the picture shown when a build starts.
        /// </summary>
        private PngBitmapEncoder enc;

        private SaveFileDialog save_file = new SaveFileDialog()
        {
            Title = "Save As",
            Filter = "All supported graphics|*.jpg;*.jpeg;*.png|jpeg (*.jpg;*.jpeg)|*.jpg;*.jpeg|portable network graphic (*.png)|*.png"
        };
        /// <summary>
        /// Desktop folder that receives the PNG copy and the colour list.
        /// </summary>
        private string saveFilePath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

        /// <summary>
        /// Choice from ComplexityDialog. A cancelled dialog leaves the previous value, and any
        /// value other than Beginner or Intermediate, including null when the first dialog is
        /// cancelled, selects the largest settings.
        /// </summary>
        private string complexity;

        // Variables for blob connections
        private int[] cellMapCellNumber;

        public MainWindow()
        {
            InitializeComponent();
        }

        // Open a selected file using an OpenFileDialog 
        private void OpenImageClick(object sender, RoutedEventArgs e)
        {
            // Re-enables the canvas and disables save and print until a new paint-by-number is
            // built.
            PBNCanvas.IsEnabled = true;
            save.IsEnabled = false;
            print.IsEnabled = false;

            // Every canvas child after the first is treated as a label; labels were registered as
            // text0, text1 and so on, so the loop unregisters one name per child before the
            // children are removed.
            int v = 0;

            // Unregister each color label's unique name
            for (int i = 1; i < PBNCanvas.Children.Count; i++)
            {
                PBNCanvas.UnregisterName("text" + v);
                v++;
            }
            // Remove all color labels
            if (PBNCanvas.Children.Count > 1)
                PBNCanvas.Children.RemoveRange(1, PBNCanvas.Children.Count - 1);

            // Disable the color buttons
            foreach (Button btn in buttonGrid.Children)
                btn.IsEnabled = false;

            OpenFileDialog open_file = new OpenFileDialog()
            {
                Title = "Select an Image:",
                Filter = "All supported graphics|*.jpg;*.jpeg;*.png|jpeg (*.jpg;*.jpeg)|*.jpg;*.jpeg|portable network graphic (*.png)|*.png "
            };

            // Nothing is loaded on cancel, although the labels are already gone and the colour
            // buttons disabled.
            if (open_file.ShowDialog() == true)
            {
                originalImage = new BitmapImage();
                // BitmapImage properties such as UriSource can only be set between BeginInit and
                // EndInit.
                originalImage.BeginInit();
                originalImage.UriSource = new Uri(open_file.FileName);
                originalImage.EndInit();
                FILENAME = System.IO.Path.GetFileNameWithoutExtension(open_file.FileName);
                PBNImage.Source = originalImage;

                // Building is enabled only once a picture is loaded, because StartCreatingPBN
                // reads originalImage.
                createPBN.IsEnabled = true;
            }
        }

        // Save the image to the selected file
        private void SaveImageClick(object sender, RoutedEventArgs e)
        {
            SaveFileDialog save_file = new SaveFileDialog()
            {
                Title = "Save As",
                Filter = "All supported graphics|*.jpg;*.jpeg;*.png|jpeg (*.jpg;*.jpeg)|*.jpg;*.jpeg|portable network graphic (*.png)|*.png"
            };

            if (save_file.ShowDialog() == true)
            {
                // Renders the canvas, labels included, into a bitmap the size of the window at 96
                // DPI, so the output size follows the window rather than the picture.
                Size size = new Size(this.Width, this.Height);
                
                PBNCanvas.Measure(size);

                RenderTargetBitmap bmp = new RenderTargetBitmap((int)this.Width, (int)this.Height, 96, 96, PixelFormats.Default);
                bmp.Render(PBNCanvas);

                // Encodes as PNG whatever extension was chosen in the dialog.
                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bmp));
                // File.Create replaces an existing file of the same name.
                using (Stream file = File.Create(save_file.FileName))
                {
                    encoder.Save(file);
                }
            }
        }

        // Print the image
        private void PrintImageClick(object sender, RoutedEventArgs e)
        {
            PrintDialog printDialog = new PrintDialog();
            printDialog.PageRangeSelection = PageRangeSelection.AllPages;
            // All pages are preselected, but the user may enter a page range.
            printDialog.UserPageRangeEnabled = true;

            if (printDialog.ShowDialog() == true)
            {
                Size size = new Size(this.Width, this.Height);
                PBNCanvas.Measure(size);

                RenderTargetBitmap bmp = new RenderTargetBitmap((int)this.Width, (int)this.Height, 96, 96, PixelFormats.Default);
                bmp.Render(PBNCanvas);

                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bmp));

                // PrintVisual prints the canvas itself, with its labels, as it is currently laid
                // out.
                printDialog.PrintVisual(PBNCanvas, "Print Paint by Number");
            }
        }

        // Select a color button to color in PBN with
        private void ColorButton_Click(object sender, RoutedEventArgs e)
        {
            // Returns the previously selected button from the white highlight to its colour;
            // pixelMeanColor stores blue, green, red, so the channels are passed to FromArgb in
            // reverse.
            if (colorButtonClicked)
            {
                Button btn = this.PBNCanvas.FindName("btn" + colorButtonNumber) as Button;
                btn.Background = new SolidColorBrush(Color.FromArgb(255, pixelMeanColor[colorButtonNumber, 2], pixelMeanColor[colorButtonNumber, 1], pixelMeanColor[colorButtonNumber, 0]));

                btn.Background.Opacity = 0.8;
            }

            colorButtonClicked = true;
            Button clickedColorButton = sender as Button;
            // The button's content must be its colour number; content that isn't numeric makes
            // int.Parse throw.
            colorButtonNumber = int.Parse(clickedColorButton.Content.ToString());

            SolidColorBrush newColorSelectionHighlight = new SolidColorBrush(Colors.White);
            clickedColorButton.Background.Opacity = 0.8;
            clickedColorButton.BorderBrush = Brushes.Black;
            // The selected button shows white with a black border until another is chosen.
            clickedColorButton.Background = newColorSelectionHighlight;
        }
        
        // Color in the PBN with the selected color
        private void ColorRegion_Click(object sender, RoutedEventArgs e)
        {
            // Clicks are ignored once every region is filled, and before any colour is chosen.
            if (!COLORINGDONE)
            {
                if (colorButtonClicked)
                {
                    // Get mouse position and convert to true X, Y pixel coordinates
                    var MouseX = Mouse.GetPosition(this.PBNImage).X;
                    // Converts the mouse position on the displayed image to a pixel: a
                    // 400-unit-wide source shown 200 wide scales by 0.5, so a mouse X of 50
                    // becomes pixel 100.
                    var MouseY = Mouse.GetPosition(this.PBNImage).Y;
                    Size ActSize = new Size(PBNImage.ActualWidth, PBNImage.ActualHeight);
                    int x = (int)(MouseX / (ActSize.Width / PBNImage.Source.Width));
                    int y = (int)(MouseY / (ActSize.Height / PBNImage.Source.Height));

                    // Click inside the PBN
                    if (x >= 0 && y >= 0
                        && x < origPixelWidth && y < origPixelHeight)
                    {
                        // If the cell number matches the selected color
                        int clickedCellNumber = allPixelCellNums[y, x];

                        // After FinalUpdateAllCells the map holds colour numbers, so a click fills
                        // only when the selected button has this region's colour.
                        if (clickedCellNumber == colorButtonNumber)
                        {
                            Pixel p = new Pixel
                            {
                                X = x,
                                Y = y
                            };

                            // Scans the region lists in order until one contains the pixel; the
                            // regions together cover every pixel exactly once, so a match is
                            // always found.
                            int regionIndex = finalAllCells.FindIndex(xx => xx.Contains(p));

                            // If the region has not already been colored in
                            if (!regionColored[regionIndex])
                            {
                                // Mark this cell as colored in
                                regionColored[regionIndex] = true;

                                // Increment the number of cells colored in
                                CELLSCOLOREDIN++;
                                // Remove this cell number from the CanvasText
                                TextBlock text = PBNCanvas.FindName("text" + regionIndex) as TextBlock;
                                // Labels are named after the region index, so this removes the
                                // number printed on the clicked region.
                                PBNCanvas.Children.Remove(text);

                                // Color in the cell with its mean color value
                                foreach (Pixel p1 in finalAllCells[regionIndex])
                                {
                                    // Every pixel of the region takes the mean colour of its
                                    // colour number, fully opaque.
                                    int Y = p1.Y;
                                    int X = p1.X;
                                    allEdgePixels[Y, X, 0] = pixelMeanColor[allPixelCellNums[Y, X], 0];
                                    allEdgePixels[Y, X, 1] = pixelMeanColor[allPixelCellNums[Y, X], 1];
                                    allEdgePixels[Y, X, 2] = pixelMeanColor[allPixelCellNums[Y, X], 2];
                                    allEdgePixels[Y, X, 3] = 255;
                                }

                                // Flattens row by row into BGRA order, matching Bgra32 and a
                                // stride of four bytes per pixel.
                                byte[] pixels1d = new byte[origPixelHeight * origPixelWidth * 4];

                                int v = 0;
                                for (int h = 0; h < origPixelHeight; ++h)
                                    for (int w = 0; w < origPixelWidth; ++w)
                                        for (int pixli = 0; pixli < 4; ++pixli)
                                            pixels1d[v++] = allEdgePixels[h, w, pixli];

                                Int32Rect rect = new Int32Rect(0, 0, origPixelWidth, origPixelHeight);
                                int stride = 4 * origPixelWidth;

                                // Rewrites the whole bitmap on each fill from allEdgePixels, which
                                // keeps earlier fills and the borders of unfilled regions.
                                colorPBNImage.WritePixels(rect, pixels1d, stride, 0);

                                PBNImage.Source = colorPBNImage;

                                // Every region filled means the picture is complete and further
                                // clicks are ignored.
                                if (CELLSCOLOREDIN == finalAllCells.Count)
                                    COLORINGDONE = true;
                            }
                        }

                    }
                }
            }


        }

        // Apply edge detect to the flood filled image
        private void EdgeDetect()
        {
            // Resets the colouring state, since finalAllCells has just been rebuilt for a new
            // picture.
            COLORINGDONE = false;
            CELLSCOLOREDIN = 0;

            regionColored = new bool[finalAllCells.Count];
            for (int i = 0; i < regionColored.Count(); ++i)
                regionColored[i] = false;

            // New WriteableBitmap and pixel array
            edgePBNImage = new WriteableBitmap(origPixelWidth, origPixelHeight, 96, 96, PixelFormats.Bgra32, null);
            allEdgePixels = new byte[origPixelHeight, origPixelWidth, 4];

            // Loop through each pixel in the flood filled image
            for (int h = 0; h < origPixelHeight; ++h)
            {
                // Each pixel becomes grey (135) when FindEdge marks it as a border and white (255)
                // otherwise, in all three colour channels.
                for (int w = 0; w < origPixelWidth; ++w)
                {
                    // Apply edge detection to the pixel
                    int value = FindEdge(allOriginalPixels, h, w);

                    // Write the non-edge detect pixels white and the edge detect pixels gray
                    for (int i = 0; i < 4; ++i)
                        allEdgePixels[h, w, i] = (byte)value;
                    // Alpha is forced opaque after the loop wrote the grey level into all four
                    // channels.
                    allEdgePixels[h, w, 3] = 255;
                }
            }

            // Covert to a 1-d array and write to the WriteableBitmap
            byte[] pixels1d = new byte[origPixelHeight * origPixelWidth * 4];

            int v = 0;
            for (int h = 0; h < origPixelHeight; ++h)
                for (int w = 0; w < origPixelWidth; ++w)
                    for (int pixli = 0; pixli < 4; ++pixli)
                        pixels1d[v++] = allEdgePixels[h, w, pixli];

            Int32Rect rect = new Int32Rect(0, 0, origPixelWidth, origPixelHeight);
            int stride = 4 * origPixelWidth;

            edgePBNImage.WritePixels(rect, pixels1d, stride, 0);

            // The outline replaces the full-colour image that CreateImage had just shown.
            PBNImage.Source = edgePBNImage;

            // Calculate and label the cell number locations
            LabelLocations();
            // Displayed size of the image, used to map label anchors from image pixels to canvas
            // units.
            Size ActSize = new Size(PBNImage.ActualWidth, PBNImage.ActualHeight);

            // Unique name for labels
            int uniqueLabelsName = 0;

            // Create the cell image labels
            foreach (var xy in Labels)
            {
                // Label text is the colour number, so regions sharing a colour show the same
                // number.
                TextBlock cellLabel = new TextBlock
                {
                    Text = "" + xy.cellnumber,
                    Foreground = Brushes.Gray,
                    Background = Brushes.Transparent,
                    FontWeight = FontWeights.Bold
                };

                // Scale
                int xPoint = (int)(xy.X / (PBNImage.Source.Width / ActSize.Width));
                // Inverse of the mapping in ColorRegion_Click: pixel 100 of a 400-wide source
                // shown 200 wide lands at 50.
                int yPoint = (int)(xy.Y / (PBNImage.Source.Height / ActSize.Height));

                // Adjust
                xPoint = (int)(xPoint + (PBNImage.DesiredSize.Width - PBNImage.ActualWidth) / 2);
                // Shifts by half the difference between the image's desired and actual size.
                yPoint = (int)(yPoint + (PBNImage.DesiredSize.Height - PBNImage.ActualHeight) / 2);

                // X, Y Coordinates
                Canvas.SetLeft(cellLabel, xPoint);
                Canvas.SetTop(cellLabel, yPoint - 6);

                // Mouse Actions
                this.MouseUp += ColorRegion_Click;

                // Any element already registered under this name is unregistered first, because
                // RegisterName throws when a name is registered twice in one scope.
                var f = PBNCanvas.FindName("text" + uniqueLabelsName);
                if (f != null) this.UnregisterName("text" + uniqueLabelsName);
                this.RegisterName("text" + uniqueLabelsName, cellLabel);
                PBNCanvas.Children.Add(cellLabel);
                uniqueLabelsName++;
            }


        }
        
        // Find the edges for each pixel in the flood filled image
        public int FindEdge(byte[,,] pixels, int y, int x)
        {
            // This color
            int myCellnumber = allPixelCellNums[y, x];

            // Right and Down
            int[] xDir = { 1, 0 };
            // Looks only right and down, so each boundary between two cells is marked on one side
            // and the lines stay one pixel thick.
            int[] yDir = { 0, 1 };
            int incX, incY;
            for (int j = 0; j < xDir.Length; ++j)
            {
                incX = x + xDir[j];
                incY = y + yDir[j];

                // Neighbours outside the picture are skipped, so the bottom-right pixel stays
                // white. A neighbour on the outermost row or column makes the pixel grey, which
                // draws a frame: pixel (5, 0) is grey because its right neighbour is on row 0.
                if (incX >= 0 && incX < origPixelWidth && incY >= 0 && incY < origPixelHeight)
                {
                    // If on a border
                    if (incX == 0 || incX == origPixelWidth - 1 || incY == 0 || incY == origPixelHeight - 1)
                        return 135;

                    // Otherwise a pixel is grey only when its right or lower neighbour has another
                    // number; the map holds colour numbers by now, so two touching regions of the
                    // same colour get no line between them.
                    if ( allPixelCellNums[incY, incX] != myCellnumber)
                        return 135;
                }

            }

            return 255;
        }

        // Calculate the locations for the cell number labels
        public void LabelLocations()
        {
            Labels = new List<LabelLocation>();
            foreach (var cell in finalAllCells)
            {
                Labels.Add(GetLabelLocation(cell));
            }
        }

        /// <summary>
        /// Picks a region's label point: the pixel whose runs of same-numbered pixels left, right,
        /// up and down give the largest product, favouring points deep inside. Runs 3, 5, 2 and 4
        /// give 120; a pixel on the region's edge has a run of 0 and scores 0. Runs follow colour
        /// numbers, so they can continue into a touching region of the same colour.
        /// </summary>
        public LabelLocation GetLabelLocation(List<Pixel> cell)
        {
            long longestPixelRun = 0;
            int bestPixelIndex = 0;
            long delta;

            int x, y;

            for (int i = 0; i < cell.Count; i++)
            {
                x = cell[i].X;
                y = cell[i].Y;

                // The first factor is cast to long, so the whole product is computed in long; four
                // runs of 300 would give 8.1 billion, beyond int.
                delta = (long)SameCount(x, y, -1, 0) * SameCount(x, y, 1, 0) * SameCount(x, y, 0, -1) * SameCount(x, y, 0, 1);

                // Strict comparison keeps the earliest pixel on ties; if every product is 0, as in
                // a region one pixel wide, the first pixel of the list is used.
                if (delta > longestPixelRun)
                {
                    longestPixelRun = delta;
                    bestPixelIndex = i;
                }
            }
            // All pixels of a region share one colour number, so the first pixel supplies it.
            return new LabelLocation
            {
                cellnumber = allPixelCellNums[cell[0].Y, cell[0].X],
                X = cell[bestPixelIndex].X,
                Y = cell[bestPixelIndex].Y
            };
        }

        /// <summary>
        /// Counts how many steps from (x, y) in direction (incX, incY) stay inside the picture and
        /// on the same number.
        /// </summary>
        public int SameCount(int x, int y, int incX, int incY)
        {
            // This color
            int myCellnumber = allPixelCellNums[y, x];

            // Starts at -1 because the loop also counts the starting pixel, so a pixel whose next
            // neighbour differs returns 0.
            int count = -1;
            while (x >= 0 && x < origPixelWidth && y >= 0 && y < origPixelHeight && myCellnumber == allPixelCellNums[y, x])
            {
                count++;
                x += incX;
                y += incY;
            }
            return count;
        }

        private void CreateComplexityDialog()
        {
            // Shown modally; on cancel complexity keeps its previous value.
            var newWindow = new ComplexityDialog();
            if (newWindow.ShowDialog() == true)
                complexity = newWindow.Complexity;
        }

        // Thread for progress bar
        private void ProgressBarStart()
        {
            // The build runs on the UI thread and blocks it, so the progress window needs its own
            // thread and dispatcher to be drawn. WPF windows require a single-threaded apartment,
            // and a background thread does not keep the process alive.
            Thread thread = new Thread(ThreadStartingPoint);
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            // Waits until the thread has shown this build's window, so the close at the end of
            // the build finds it.
            progressWindowShown.WaitOne();
        }

        private void ThreadStartingPoint()
        {      
            // window is assigned before the event is set, so CreatePBN_Click can use it once
            // ProgressBarStart returns.
            window = new ProgressWindow();
            window.Show();
            progressWindowShown.Set();
            // Runs this thread's message loop until InvokeShutdown is called at the end of
            // CreatePBN_Click.
            System.Windows.Threading.Dispatcher.Run();
        }

        // Click to create the Paint by Number from the loaded image
        private void CreatePBN_Click(object sender, RoutedEventArgs e)
        {
            // Save original image to PNG
            saveImageNumber = 0;
            // Saves the picture currently shown, which at this point is the loaded original, as
            // FILENAME0.png on the desktop.
            enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(PBNImage.Source as BitmapSource));
            using (FileStream stream = File.Create(System.IO.Path.Combine(saveFilePath, FILENAME + saveImageNumber++ + ".png")))
                enc.Save(stream);

            // Disable createPBN button
            createPBN.IsEnabled = false;
            save.IsEnabled = true;
            print.IsEnabled = true;

            // Set number of colors and cell count wanted
            CreateComplexityDialog();
            // Beginner aims at 5 colours and 40 cells, Intermediate at 10 and 70, anything else at
            // 14 and 100.
            if (complexity == "Beginner")
            {
                NumColorsWanted = 5;
                NumCellsWanted = 40;
            }
            else if (complexity == "Intermediate")
            {
                NumColorsWanted = 10;
                NumCellsWanted = 70;
            }
            else
            {
                NumColorsWanted = 14;
                NumCellsWanted = 100;
            }


            // Open Progress Bar Window
            ProgressBarStart();

            // Runs the whole pipeline synchronously on this thread; the number of colours can end
            // below NumColorsWanted.
            StartCreatingPBN();
            // Clusters of near colours may have been joined in the last step, so only the final
            // colours get buttons.
            NumColorsWanted = allCells.Count;

            // Color buttons for colors selected
            string[] colorsForFile = new string[NumColorsWanted];
            // The final count is at most the chosen NumColorsWanted, since k-means makes at most
            // that many centroid colours and CalculateFinalCellNumbers joins cells of equal colour
            // into one entry.
            for (int i = 0; i < NumColorsWanted; ++i)
            {
                Button b = this.PBNCanvas.FindName("btn" + i) as Button;
                // pixelMeanColor stores blue, green, red in that order.
                int blue = pixelMeanColor[i, 0];
                int green = pixelMeanColor[i, 1];
                int red = pixelMeanColor[i, 2];
                b.Background = new SolidColorBrush(Color.FromArgb(255, pixelMeanColor[i, 2], pixelMeanColor[i, 1], pixelMeanColor[i, 0]));
                b.Background.Opacity = 0.8;
                b.IsEnabled = true;
                b.Visibility = Visibility.Visible;

                // One line per colour number for Colors.txt.
                colorsForFile[i] = "Cell " + i + ": B - " + blue + " G - " + green + " R - " + red;
            }

            // Hide remaining colors
            for (int i = NumColorsWanted; i < buttonGrid.Children.Count; ++i)
            {
                // Buttons past the final colour count are hidden, so only numbers that appear on
                // the picture can be chosen.
                Button b = buttonGrid.Children[i] as Button;
                b.Visibility = Visibility.Hidden;
            }

            // Save colors to file
            using (StreamWriter sw = new StreamWriter(System.IO.Path.Combine(saveFilePath, FILENAME + "Colors.txt")))
            {
                // The StreamWriter replaces any earlier colour list of the same name on the
                // desktop.
                foreach (string color in colorsForFile)
                    sw.WriteLine(color);
            }

            // Needs finalAllCells and the colour-number map produced by the build, and replaces
            // the full-colour image with the outline and labels.
            EdgeDetect();

            // The progress window belongs to the other thread, so it has to be closed through that
            // thread's dispatcher, which is then shut down so that the thread ends.
            window.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(window.Close));
            window.Dispatcher.InvokeShutdown();
        }

        // Perform algorithms to create and output a PBN
        private void StartCreatingPBN()
        {
            origPixelWidth = originalImage.PixelWidth;
            origPixelHeight = originalImage.PixelHeight;

            // Convert image to a 1-D Bgra32 byte array
            byte[] pixels1d = new byte[origPixelHeight * origPixelWidth * 4];
            // Bgra32 uses four bytes per pixel, so a row is 4 × width bytes.
            int stride = 4 * origPixelWidth;

            // Converting to Bgra32 first gives the same byte layout whatever format the file had.
            new FormatConvertedBitmap(originalImage, PixelFormats.Bgra32, null, 0).CopyPixels(pixels1d, stride, 0);

            // Bitmap that CreateImage and later region fills write into.
            colorPBNImage = new WriteableBitmap(origPixelWidth, origPixelHeight, 96, 96, PixelFormats.Bgra32, null);
            allOriginalPixels = new byte[origPixelHeight, origPixelWidth, 4];

            // Cell List
            allCells = new List<List<Pixel>>();
            // Hold the cell index for the 3-d array
            allPixelCellNums = new int[origPixelHeight, origPixelWidth];
            // Pixel Mean Colors
            pixelMeanColor = new byte[origPixelHeight * origPixelWidth * 4, 3];

            // 2-D for visited pixels
            byte[,] visited = new byte[origPixelHeight, origPixelWidth];

            // Load the original image as a 3-D array
            int i = 0;
            // Copies the bytes into [y, x, channel] form and marks every pixel unvisited and
            // unowned, which FloodFill relies on.
            for (int h = 0; h < origPixelHeight; ++h)
            {
                for (int w = 0; w < origPixelWidth; ++w)
                {
                    for (int j = 0; j < 4; ++j)
                        allOriginalPixels[h, w, j] = pixels1d[i++];
                    visited[h, w] = (byte)UNVISITEDPIXEL;
                    allPixelCellNums[h, w] = PIXELNOTINCELL;

                }
            }


            // FloodFill numbers cells 0, 1, 2 in scan order, so each cell's number equals its
            // index in allCells.
            FloodFill(visited);

            MergeSmallCells();
            // Each merge pass leaves emptied lists behind; UpdateAllCells drops them and
            // renumbers, and MeanPixelColor then recomputes the means under the new numbers that
            // the next pass reads.
            UpdateAllCells();

            MeanPixelColor();

            // Joins neighbours whose means differ by less than CLOSE_CELL_TOLERANCE, regardless of
            // the cell target.
            MergeLikeColorCells();
            UpdateAllCells();

            MeanPixelColor();

            MergeToCellsWanted();
            UpdateAllCells();

            MeanPixelColor();

            // Replaces each cell's mean with the colour of its k-means cluster without moving
            // pixels or renumbering.
            MergeToColorsWanted();

            // Copies the regions, then joins each cell with every later cell of nearly the same
            // colour, so allCells ends with one entry per colour.
            CalculateFinalCellNumbers();
            FinalUpdateAllCells();

            // The final colour of each group is the plain mean of all its original pixels, not the
            // cluster centroid.
            MeanPixelColor();

            CreateImage();

        }

        private void FloodFill(byte[,] visited)
        {
            List<Pixel> cell;
            // An explicit stack rather than recursion, so a large uniform area cannot exhaust the
            // call stack.
            Stack<Pixel> stack = new Stack<Pixel>();
            // Reused for every push; as a struct it is copied into the stack and the cell list, so
            // changing it later leaves stored entries alone.
            Pixel pixel = new Pixel();

            // Functionality: 
            //      Start on leftmost unvisited adjacent pixel,
            //      push and colorcheck neighbour pixels
            //      pop pixel when all neighbours are colored or just travel to a pixel already visited
            //      continue until the stack is clear

            // Perform a flood fill on the allOriginalPixels 3-d array
            int cellnum = 0;

            // Scans row by row; each pixel still unvisited seeds the next cell number.
            for (int y = 0; y < origPixelHeight; ++y)
            {
                for (int x = 0; x < origPixelWidth; ++x)
                {

                    if (visited[y, x] == UNVISITEDPIXEL)
                    {
                        // Candidates are compared with this seed colour rather than with the pixel
                        // they were reached from, so a slow gradient cannot chain into one huge
                        // cell; every cell stays within tolerance of its seed.
                        byte[] my_color = new byte[3];
                        for (int k = 0; k < 3; ++k)
                            my_color[k] = allOriginalPixels[y, x, k];

                        pixel.X = x;
                        pixel.Y = y;

                        cell = new List<Pixel>() { pixel };

                        // Pixels are marked visited when pushed, so none is pushed twice.
                        visited[y, x] = (byte)VISITEDPIXEL;
                        allPixelCellNums[y, x] = cellnum;
                        stack.Push(pixel);
                        // Depth first: each round pushes the first qualifying neighbour of the top
                        // pixel, checking left, right, up, down, and pops the top only when none
                        // qualifies.
                        while (stack.Count > 0)
                        {
                            int xx = stack.Peek().X;
                            int yy = stack.Peek().Y;

                            // Checks neighbours until no unvisited pixels are found
                            // Color tolerance, color distance must be below the flood fill tolerance
                            // Left, Right, Top, Bottom order
                            if ((xx - 1 >= 0) && (visited[yy, xx - 1] == UNVISITEDPIXEL)
                                && PixelEuclideanDistance(my_color, xx - 1, yy) < FLOOD_FILL_TOLERANCE)
                            {
                                pixel.X = xx - 1; pixel.Y = yy;
                                stack.Push(pixel);
                                cell.Add(pixel);
                                visited[yy, xx - 1] = (byte)VISITEDPIXEL;
                                allPixelCellNums[yy, xx - 1] = cellnum;
                            }
                            else if ((xx + 1 < origPixelWidth) && (visited[yy, xx + 1] == UNVISITEDPIXEL)
                                && PixelEuclideanDistance(my_color, xx + 1, yy) < FLOOD_FILL_TOLERANCE)
                            {
                                pixel.X = xx + 1; pixel.Y = yy;
                                stack.Push(pixel);
                                cell.Add(pixel);
                                visited[yy, xx + 1] = (byte)VISITEDPIXEL;
                                allPixelCellNums[yy, xx + 1] = cellnum;
                            }
                            else if ((yy - 1 >= 0) && (visited[yy - 1, xx] == UNVISITEDPIXEL)
                                && PixelEuclideanDistance(my_color, xx, yy - 1) < FLOOD_FILL_TOLERANCE)
                            {
                                pixel.X = xx; pixel.Y = yy - 1;
                                stack.Push(pixel);
                                cell.Add(pixel);
                                visited[yy - 1, xx] = (byte)VISITEDPIXEL;
                                allPixelCellNums[yy - 1, xx] = cellnum;
                            }
                            else if ((yy + 1 < origPixelHeight) && (visited[yy + 1, xx] == UNVISITEDPIXEL)
                                && PixelEuclideanDistance(my_color, xx, yy + 1) < FLOOD_FILL_TOLERANCE)
                            {
                                pixel.X = xx; pixel.Y = yy + 1;
                                stack.Push(pixel);
                                cell.Add(pixel);
                                visited[yy + 1, xx] = (byte)VISITEDPIXEL;
                                allPixelCellNums[yy + 1, xx] = cellnum;
                            }
                            else if (stack.Count > 0)
                                stack.Pop();
                        }

                        // Stored at index cellnum, matching the number written into
                        // allPixelCellNums.
                        allCells.Add(cell);
                        cellnum++;
                    }
                }
            }

            CurrCellCount = allCells.Count;

        }

        private void MergeSmallCells()
        {
            List<Pixel> neighbourPixels, cell = new List<Pixel>();
            List<int> neighbourCount;

            int[] neighbourCells;

            int my_cell_num;
            Pixel checkPixel;

            // Raises the size cut-off one pixel per round so the tiniest cells go first: round 2
            // absorbs single pixels, round 3 cells of one or two pixels, and so on.
            for (int cellSize = 0; cellSize < SMALL_CELL_THRESHOLD; ++cellSize)
            {
                // Only merge small cells if number of cells are not met
                if (CurrCellCount <= NumCellsWanted)
                    break;

                // Until UpdateAllCells runs, numbers equal list indices, so cellNumber below
                // equals i and cellIndex names a list directly.
                for (int i = 0; i < allCells.Count; ++i)
                {
                    cell = allCells[i];
                    // Check if cell is smaller than the current size threshold
                    if (cell.Count < cellSize && cell.Count > 0)
                    {
                        // Get the current cell list number
                        int cellNumber = allPixelCellNums[cell[0].Y, cell[0].X];

                        // Get neighbour pixels that are not within cellNumber
                        // And put them in the list
                        neighbourPixels = new List<Pixel>();
                        // neighbourPixels holds each distinct outside pixel touching the cell;
                        // neighbourCount holds the distinct cell numbers those pixels belong to.
                        neighbourCount = new List<int>();
                        foreach (Pixel p in cell)
                        {
                            // Check each neighbour for the small cell
                            checkPixel = p;

                            // Look left of the cell for different cell number
                            if (checkPixel.X - 1 >= 0)
                            {
                                // checkPixel is a copy of p, so shifting it leaves p untouched; it
                                // is reset to p before each direction.
                                checkPixel.X -= 1;
                                my_cell_num = allPixelCellNums[checkPixel.Y, checkPixel.X];
                                if (cellNumber != my_cell_num && !neighbourPixels.Contains(checkPixel))
                                {
                                    neighbourPixels.Add(checkPixel);
                                    if (!neighbourCount.Contains(my_cell_num))
                                        neighbourCount.Add(my_cell_num);
                                }
                            }

                            // Look right of the cell for different cell number
                            checkPixel = p;
                            if (checkPixel.X + 1 < origPixelWidth)
                            {
                                checkPixel.X += 1;
                                my_cell_num = allPixelCellNums[checkPixel.Y, checkPixel.X];
                                if (cellNumber != my_cell_num && !neighbourPixels.Contains(checkPixel))
                                {
                                    neighbourPixels.Add(checkPixel);
                                    if (!neighbourCount.Contains(my_cell_num))
                                        neighbourCount.Add(my_cell_num);
                                }
                            }

                            // Look up the cell for different cell number
                            checkPixel = p;
                            if (checkPixel.Y - 1 >= 0)
                            {
                                checkPixel.Y -= 1;
                                my_cell_num = allPixelCellNums[checkPixel.Y, checkPixel.X];
                                if (cellNumber != my_cell_num && !neighbourPixels.Contains(checkPixel))
                                {
                                    neighbourPixels.Add(checkPixel);
                                    if (!neighbourCount.Contains(my_cell_num))
                                        neighbourCount.Add(my_cell_num);
                                }
                            }

                            // Look down the cell for different cell number
                            checkPixel = p;
                            if (checkPixel.Y + 1 < origPixelHeight)
                            {
                                checkPixel.Y += 1;
                                my_cell_num = allPixelCellNums[checkPixel.Y, checkPixel.X];
                                if (cellNumber != my_cell_num && !neighbourPixels.Contains(checkPixel))
                                {
                                    neighbourPixels.Add(checkPixel);
                                    if (!neighbourCount.Contains(my_cell_num))
                                        neighbourCount.Add(my_cell_num);
                                }
                            }
                        }

                        // Count the number of neighbouring pixels that are the ith color in the list
                        neighbourCells = new int[neighbourCount.Count];
                        // Tallies how much border the cell shares with each neighbour: 3 pixels
                        // touching cell A and 5 touching cell B give counts 3 and 5.
                        foreach (Pixel p in neighbourPixels)
                        {
                            for (int j = 0; j < neighbourCount.Count; ++j)
                            {
                                if (neighbourCount[j] == allPixelCellNums[p.Y, p.X])
                                {
                                    neighbourCells[j]++;
                                    break;
                                }
                            }
                        }

                        // Get the neighbour with the largest number of pixels
                        int largestCount = 0, cellIndex = 0;
                        // Picks the neighbour with the longest shared border, B in that example; a
                        // strict comparison keeps the first found on ties.
                        for (int j = 0; j < neighbourCells.Length; ++j)
                        {
                            if (neighbourCells[j] > largestCount)
                            {
                                largestCount = neighbourCells[j];
                                cellIndex = neighbourCount[j];
                            }
                        }

                        // Add all pixels from the current cell into the neighbouring cell
                        for (int j = 0; j < cell.Count; ++j)
                        {
                            // Moves each pixel into the neighbour and updates the map at once, so
                            // cells checked later in this round see the grown neighbour.
                            Pixel p = cell[j];
                            allCells[cellIndex].Add(p);
                            allPixelCellNums[p.Y, p.X] = cellIndex;
                        }

                        // Clear the current cell and all its pixels
                        allCells[cellNumber].Clear();
                        // The emptied list stays at its index so other numbers keep matching the
                        // map; it is skipped from now on by the Count > 0 check.
                        CurrCellCount--;
                    }

                    // Stops as soon as the cell target is reached, even partway through a round.
                    if (CurrCellCount <= NumCellsWanted)
                        break;

                }
            }
        }

        private void MergeLikeColorCells()
        {
            // cellOrder holds the same list objects as allCells, sorted once with the largest
            // first, so big cells absorb similar neighbours first and lists emptied by merges show
            // up here as empty.
            List<List<Pixel>> cellOrder = new List<List<Pixel>>();

            // Sort by number of pixels largest first
            cellOrder = allCells.OrderByDescending(x => x.Count).ToList();

            List<int> closeCells = new List<int>();
            List<Pixel> closeTooCell = new List<Pixel>();
            Pixel checkPixel = new Pixel();
            int cellNumber;
            List<Pixel> cell;
            bool in_change = true;

            // Repeats full sweeps until one makes no merge, because a merge changes a cell's mean
            // and can bring further neighbours within tolerance.
            while (in_change)
            {
                in_change = false;
                // Check each pixel for the closest cell
                for (int i = 0; i < allCells.Count; ++i)
                {
                    // cellOrder and allCells have the same length, since no list is removed during
                    // this pass.
                    cell = cellOrder[i];
                    // If the ith pixel exists
                    if (cell.Count > 0)
                    {
                        closeCells.Clear();
                        // Cell number for this pixel
                        cellNumber = allPixelCellNums[cell[0].Y, cell[0].X];

                        // After UpdateAllCells the number equals the index, so this is the same
                        // list reached through cellOrder.
                        cell = allCells[cellNumber];
                        if (allCells[cellNumber].Count > 0)
                        {
                            // Look for the closest cell
                            foreach (Pixel p in cell)
                            {
                                // Check each neighbour for the small cell

                                // Look left of the cell for different cell number
                                if (p.X - 1 >= 0)
                                {
                                    checkPixel.Y = p.Y;
                                    checkPixel.X = p.X - 1;
                                    int my_cell_num = allPixelCellNums[checkPixel.Y, checkPixel.X];

                                    // Add the cell if it is within the close cell tolerance of the mean color of the neighbouring cell
                                    if (cellNumber != my_cell_num && !closeCells.Contains(my_cell_num))
                                    {
                                        // Compares mean colours, so a neighbour joins when its
                                        // mean is within CLOSE_CELL_TOLERANCE of this cell's
                                        // current mean.
                                        if (CellEuclideanDistance(cellNumber, my_cell_num) < CLOSE_CELL_TOLERANCE)
                                            closeCells.Add(my_cell_num);
                                    }
                                }

                                // Look right of the cell for different cell number
                                if (p.X + 1 < origPixelWidth)
                                {
                                    checkPixel.Y = p.Y;
                                    checkPixel.X = p.X + 1;
                                    int my_cell_num = allPixelCellNums[checkPixel.Y, checkPixel.X];

                                    // Add the cell if it is within the close cell tolerance of the mean color of the neighbouring cell
                                    if (cellNumber != my_cell_num && !closeCells.Contains(my_cell_num))
                                    {
                                        if (CellEuclideanDistance(cellNumber, my_cell_num) < CLOSE_CELL_TOLERANCE)
                                            closeCells.Add(my_cell_num);
                                    }
                                }

                                // Look up the cell for different cell number
                                if (p.Y - 1 >= 0)
                                {
                                    checkPixel.Y = p.Y - 1;
                                    checkPixel.X = p.X;
                                    int my_cell_num = allPixelCellNums[checkPixel.Y, checkPixel.X];

                                    // Add the cell if it is within the close cell tolerance of the mean color of the neighbouring cell
                                    if (cellNumber != my_cell_num && !closeCells.Contains(my_cell_num))
                                    {
                                        if (CellEuclideanDistance(cellNumber, my_cell_num) < CLOSE_CELL_TOLERANCE)
                                            closeCells.Add(my_cell_num);
                                    }
                                }

                                // Look down the cell for different cell number
                                if (p.Y + 1 < origPixelHeight)
                                {
                                    checkPixel.Y = p.Y + 1;
                                    checkPixel.X = p.X;
                                    int my_cell_num = allPixelCellNums[checkPixel.Y, checkPixel.X];

                                    // Add the cell if it is within the close cell tolerance of the mean color of the neighbouring cell
                                    if (cellNumber != my_cell_num && !closeCells.Contains(my_cell_num))
                                    {
                                        if (CellEuclideanDistance(cellNumber, my_cell_num) < CLOSE_CELL_TOLERANCE)
                                            closeCells.Add(my_cell_num);
                                    }
                                }
                            }

                            // Move all the pixels that match the color from the neighbouring cell to the current cell
                            if (closeCells.Count > 0)
                            {
                                in_change = true;
                                for (int j = 0; j < closeCells.Count; ++j)
                                {
                                    closeTooCell = allCells[closeCells[j]];
                                    foreach (Pixel p1 in closeTooCell)
                                    {
                                        // Pixels and map entries move to this cell, so the
                                        // absorbed number disappears from the map.
                                        allCells[cellNumber].Add(p1);
                                        allPixelCellNums[p1.Y, p1.X] = cellNumber;
                                    }

                                    // Recomputes the mean from the original pixels after each
                                    // absorbed neighbour.
                                    MeanCellColor(allCells[cellNumber]);
                                    closeTooCell.Clear();
                                    CurrCellCount--;
                                }
                            }
                        }
                    }
                }

            }
        }

        private void MergeToCellsWanted()
        {
            // Used for next merge step [Merge to a Color Wanted]
            allNeighbourCells = new List<List<int>>();
            List<int> neighbourCells = new List<int>(), neighbourCellsScore = new List<int>();
            List<Pixel> cell = new List<Pixel>();
            Pixel checkPixel = new Pixel();
            int cellNumber;
            int close_cell_num = -1;

            bool next = true;

            // Each sweep lets every non-empty cell, in index order, absorb one neighbour, until
            // the count reaches NumCellsWanted × FIRST_PASS_N_RATIO.
            while (CurrCellCount > NumCellsWanted * FIRST_PASS_N_RATIO)
            {
                // Check each pixel for the closest cell
                for (int i = 0; i < allCells.Count; ++i)
                {
                    cell = allCells[i];
                    // If the ith pixel exists
                    if (cell.Count > 0)
                    {
                        // Cell number for this pixel
                        cellNumber = allPixelCellNums[cell[0].Y, cell[0].X];


                        // Clear the two lists for this new cell
                        neighbourCells = new List<int>();
                        // Fresh lists for every cell, since the first sweep keeps them in
                        // allNeighbourCells.
                        neighbourCellsScore = new List<int>();

                        // Look for the closest cell
                        foreach (Pixel p in cell)
                        {
                            // Get the cell neighbours of this cell

                            // Look left of the cell for different cell number
                            if (p.X - 1 >= 0)
                            {
                                checkPixel.Y = p.Y;
                                checkPixel.X = p.X - 1;
                                close_cell_num = allPixelCellNums[checkPixel.Y, checkPixel.X];

                                // Add the neighbouring cell and its merge score
                                if (cellNumber != close_cell_num && !neighbourCells.Contains(close_cell_num))
                                {
                                    neighbourCells.Add(close_cell_num);
                                    // Score is the mean-colour distance times the square root of
                                    // the neighbour's pixel count, so small, similar neighbours
                                    // score lowest: distance 20 with 100 pixels gives 200,
                                    // distance 30 with 16 pixels gives 120 and is preferred. The
                                    // score is truncated to int.
                                    neighbourCellsScore.Add((int)Score(cellNumber,close_cell_num));
                                }
                            }

                            // Look right of the cell for different cell number
                            if (p.X + 1 < origPixelWidth)
                            {
                                checkPixel.Y = p.Y;
                                checkPixel.X = p.X + 1;
                                close_cell_num = allPixelCellNums[checkPixel.Y, checkPixel.X];

                                // Add the neighbouring cell and its merge score
                                if (cellNumber != close_cell_num && !neighbourCells.Contains(close_cell_num))
                                {
                                    neighbourCells.Add(close_cell_num);
                                    neighbourCellsScore.Add((int)Score(cellNumber, close_cell_num));
                                }
                            }

                            // Look up the cell for different cell number
                            if (p.Y - 1 >= 0)
                            {
                                checkPixel.Y = p.Y - 1;
                                checkPixel.X = p.X;
                                close_cell_num = allPixelCellNums[checkPixel.Y, checkPixel.X];

                                // Add the neighbouring cell and its merge score
                                if (cellNumber != close_cell_num && !neighbourCells.Contains(close_cell_num))
                                {
                                    neighbourCells.Add(close_cell_num);
                                    neighbourCellsScore.Add((int)Score(cellNumber, close_cell_num));
                                }
                            }

                            // Look down the cell for different cell number
                            if (p.Y + 1 < origPixelHeight)
                            {
                                checkPixel.Y = p.Y + 1;
                                checkPixel.X = p.X;
                                close_cell_num = allPixelCellNums[checkPixel.Y, checkPixel.X];

                                // Add the neighbouring cell and its merge score
                                if (cellNumber != close_cell_num && !neighbourCells.Contains(close_cell_num))
                                {
                                    neighbourCells.Add(close_cell_num);
                                    neighbourCellsScore.Add((int)Score(cellNumber, close_cell_num));
                                }
                            }                           
                        }

                        // Get the minimum score of the neighbouring cells, if any
                        int min = -1, min_cell_number = 0,newCellNumber = 0;
                        // Takes the lowest score; -1 marks no score yet, and a strict comparison
                        // keeps the first neighbour found on ties.
                        for (int j = 0; j < neighbourCellsScore.Count; ++j)
                        {
                            int score = neighbourCellsScore[j];
                            if (min == -1 || score < min)
                            {
                                min = score;
                                min_cell_number = neighbourCells[j];
                                // newCellNumber is this cell, so the neighbour is merged into the
                                // current cell and not the other way round.
                                newCellNumber = cellNumber;
                            }
                        }

                        Pixel p1 = new Pixel();
                        // Moves the chosen neighbour's pixels and map entries into the current
                        // cell.
                        for (int j = 0; j < allCells[min_cell_number].Count; ++j)
                        {
                            p1 = allCells[min_cell_number][j];
                            allCells[newCellNumber].Add(p1);
                            allPixelCellNums[p1.Y, p1.X] = newCellNumber;
                        }

                        MeanCellColor(allCells[newCellNumber]);

                        // A neighbour with a higher index is now empty and is skipped when the
                        // sweep reaches it.
                        allCells[min_cell_number].Clear();
                        CurrCellCount--;

                        // Update the neighbour list to remove this cell
                        neighbourCells.Remove(min_cell_number);
                        // Only the first sweep records neighbour lists, one per cell visited,
                        // without the neighbour just absorbed.
                        if (next)
                        {
                            allNeighbourCells.Add(neighbourCells);
                        }
                    }

                    // Leaves the sweep as soon as the target is met.
                    if (CurrCellCount <= NumCellsWanted * FIRST_PASS_N_RATIO)
                        break;
                }
                next = false;
            }
        }

        // Produce a score for the merging operation
        private double Score(int cellnum1, int cellnum2)
        {
            // S(x,y) = D(AVGR(x,y),AVGR(y)) * sqrt(Pixel_Count(y))
            // Distance formula * square root of the number of pixels in the cell
            return CellEuclideanDistance(cellnum1, cellnum2) * Math.Pow(allCells[cellnum2].Count, 0.5);
        }

        // Merge to a certain number of colors using 
        // K-Means Clustering
        private void MergeToColorsWanted()
        {
            // Best clustering over all trials and iterations; bestScore -1 means none yet, and
            // lower scores are better.
            List<List<int>> bestClusters = new List<List<int>>();
            List<byte[]> bestCentroids = new List<byte[]>();
            int bestScore = -1;

            // Cluster wanted colors
            List<byte[]> centroids = new List<byte[]>();
            List<int> chosenCentroids;

            // Unseeded, so results can differ between builds of the same picture.
            Random r = new Random();
            bool oldCentroidsEqualNewCentroids;

            for (int trials = 0; trials < K_MEANS_TRIALS; ++trials)
            {
                // Choose random cells as the starting centroids
                centroids = new List<byte[]>();
                chosenCentroids = new List<int>();
                // k is the smaller of the colours wanted and the number of cells; each starting
                // centroid is the mean colour of a distinct random cell.
                for (int i = 0; i < Math.Min(NumColorsWanted, allCells.Count); ++i)
                {
                    int num = r.Next(allCells.Count);
                    // Starting cells have to be distinct, so there are no more of them than cells.
                    while (chosenCentroids.Contains(num))
                        num = r.Next(allCells.Count);
                    chosenCentroids.Add(num);

                    // Get mean color of cell and set this as centroids color
                    byte[] cellColor = new byte[3];
                    for (int j = 0; j < 3; ++j)
                        cellColor[j] = pixelMeanColor[num, j];

                    centroids.Add(cellColor);
                }

                oldCentroidsEqualNewCentroids = false;

                // Alternates assigning cells to the nearest centroid and moving each centroid to
                // its cluster's weighted mean, until a pass leaves every centroid byte unchanged.
                while (!oldCentroidsEqualNewCentroids)
                {
                    // Form Groups around the Centroids
                    List<List<int>> clusters = new List<List<int>>(new List<int>[chosenCentroids.Count]);
                    for (int i = 0; i < clusters.Count; ++i)
                        clusters[i] = new List<int>();

                    // Cells are grouped by distance to the current centroid colours.
                    FormGroups(centroids, clusters);

                    // Calculate the new means to be the new centroids
                    List<byte[]> newCentroids = new List<byte[]>();

                    foreach (var cluster in clusters)
                    {
                        // CalculateColor weights each cell by the square root of its pixel count.
                        newCentroids.Add(CalculateColor(cluster));
                    }

                    oldCentroidsEqualNewCentroids = true;
                    for (int i = 0; i < centroids.Count; ++i)
                    {
                        for (int j = 0; j < 3; ++j)
                        {
                            if (centroids[i][j] != newCentroids[i][j])
                            {
                                oldCentroidsEqualNewCentroids = false;
                                break;
                            }
                        }
                    }

                    // Every iteration is scored, not only the converged one; the clusters stored
                    // with a score were formed around the previous centroids and are paired with
                    // the recomputed ones.
                    centroids = newCentroids;      
                    int score = CalculateScore(clusters, centroids);
                    // Clusters and centroids are new lists each iteration, so the kept references
                    // are not changed by later iterations.
                    if (bestScore == -1 || score < bestScore)
                    {
                        bestScore = score;
                        bestClusters = clusters;
                        bestCentroids = centroids;
                    }
                }
            }

            // Every cell of a best cluster takes that cluster's centroid colour, so cells of one
            // cluster end with identical means, which lets CalculateFinalCellNumbers join them.
            for (int i = 0; i < bestClusters.Count; ++i)
            {
                foreach (var cluster in bestClusters[i])
                {
                    for (int j = 0; j < 3; ++j)
                        pixelMeanColor[cluster, j] = bestCentroids[i][j];
                }
            }
        }
        
        /// <summary>
        /// Assigns every cell number to the cluster of the nearest centroid colour.
        /// </summary>
        public void FormGroups(List<byte[]> centroids, List<List<int>> clusters)
        {
            foreach (var cell in allCells)
            {
                int distance, shortestDistance, index = 0;
                // Each cell's number is read through its first pixel, which requires no empty
                // cells; UpdateAllCells has removed them.
                shortestDistance = CellEuclideanDistance(allPixelCellNums[cell[0].Y, cell[0].X], centroids[0]);
                for (int i = 1; i < centroids.Count; ++i)
                {
                    // Get each pixel's distance from the centroid
                    distance = CellEuclideanDistance(allPixelCellNums[cell[0].Y, cell[0].X], centroids[i]);

                    // If shorter distance found, update index 
                    if (distance < shortestDistance)
                    {
                        // Strict comparison sends ties to the lower centroid index.
                        shortestDistance = distance;
                        index = i;
                    }
                }
                clusters[index].Add(allPixelCellNums[cell[0].Y, cell[0].X]);
            }

        }

        /// <summary>
        /// Weighted mean of the cells' mean colours, weight sqrt(pixel count): blue 100 over 100
        /// pixels (weight 10) and blue 200 over 4 pixels (weight 2) give (1000 + 400) / 12 =
        /// 116.67, truncated to 116.
        /// </summary>
        public byte[] CalculateColor(List<int> clusterCellNums)
        {
            double blue = 0, green = 0, red = 0, totalSize = 0;
            for (int i = 0; i < clusterCellNums.Count; ++i)
            {
                int num = clusterCellNums[i];
                byte[] pixelColor = new byte[3];
                for (int j = 0; j < 3; ++j)
                    pixelColor[j] = pixelMeanColor[num, j];

                double size = Math.Pow(allCells[num].Count, 0.5);

                blue += pixelColor[0] * size;
                green += pixelColor[1] * size;
                red += pixelColor[2] * size;
                totalSize += size;
            }

            byte[] color = new byte[3];
            color[0] = (byte)(blue / totalSize); color[1] = (byte)(green / totalSize); color[2] = (byte)(red / totalSize);

            return color;
        }

        /// <summary>
        /// Rates a clustering, lower being better. A cluster's spread is the square of the average,
        /// over its cells, of centroid distance times sqrt(pixel count); each cluster takes its
        /// largest (spread i + spread j) / centroid distance against the others, and these are
        /// summed. Spreads 4 and 9 with centroids 13 apart give 1.
        /// </summary>
        public int CalculateScore(List<List<int>> clusters, List<byte[]> centroids)
        {
            List<double> weightedAvg = new List<double>(new double[centroids.Count]);

            // First Weighted Averages
            double wght;
            byte[] centroid;
            List<int> clusterNumbers;
            int cellnumberCluster, centroidDistance;
            for (int centroidi = 0; centroidi < centroids.Count; ++centroidi)
            {
                centroid = centroids[centroidi];
                clusterNumbers = clusters[centroidi];

                wght = 0;
                for (int clusteri = 0; clusteri < clusterNumbers.Count; ++clusteri)
                {
                    cellnumberCluster = clusterNumbers[clusteri];
                    centroidDistance = CellEuclideanDistance(cellnumberCluster, centroid);
                    wght += centroidDistance * Math.Pow(allCells[cellnumberCluster].Count, 0.5);
                }
                // Average over the cluster's cells, squared on the next line.
                wght /= clusterNumbers.Count;
                weightedAvg[centroidi] = Math.Pow(wght, 2);
            }

            // Compute R(i,j)max
            double score = 0;
            for (int i = 0; i < centroids.Count; ++i)
            {
                centroid = centroids[i];
                // Entries for skipped pairs stay 0, so Max is never negative.
                double[] RijMax = new double[centroids.Count];
                for (int j = 0; j < centroids.Count; ++j)
                {                  
                    // Skips centroid j when ColorMatch is true, which includes j = i; kept pairs
                    // differ in all three channels, so their distance is at least sqrt(3),
                    // truncated to 1, and the division is never by zero.
                    if (!ColorMatch(centroid, centroids[j]))
                    {
                        double result = (weightedAvg[i] + weightedAvg[j]) / (ColorEuclideanDistance(centroid, centroids[j]));
                        RijMax[j] = result;
                    }
                }
                score += RijMax.Max();  
            }
            // Truncated to int for comparison with bestScore.
            return (int)score;
        }

        /// <summary>
        /// Returns false only when all three channels differ; colours sharing any one channel count
        /// as matching.
        /// </summary>
        public bool ColorMatch(byte[] color1, byte[] color2)
        {
            bool check = true;
            for (int i = 0; i < 3; ++i)
            {
                if (color1[0] != color2[0]
                    && color1[1] != color2[1]
                    && color1[2] != color2[2])
                {
                    check = false;
                }
            }
            return check;
        }

        // Used for combining pixels based on their color proximity
        private int PixelEuclideanDistance(byte[] start_color, int x, int y)
        {
            // Calulate distance using euclidean formula
            double x1 = Math.Pow(allOriginalPixels[y, x, 0] - start_color[0], 2);
            double y1 = Math.Pow(allOriginalPixels[y, x, 1] - start_color[1], 2);
            double z1 = Math.Pow(allOriginalPixels[y, x, 2] - start_color[2], 2);

            // Blue, green, red distance between a source pixel and the seed colour, alpha ignored,
            // truncated toward zero: differences 3, 4 and 0 give 5.
            return (int)Math.Sqrt(x1 + y1 + z1);
        }

        // Used for combining cells based on their cell color
        private int CellEuclideanDistance(int myCellNum, int neighbourCellNum)
        {
            // Calulate distance using euclidean formula
            double x1 = Math.Pow(pixelMeanColor[neighbourCellNum, 0] - pixelMeanColor[myCellNum, 0], 2);
            double y1 = Math.Pow(pixelMeanColor[neighbourCellNum, 1] - pixelMeanColor[myCellNum, 1], 2);
            double z1 = Math.Pow(pixelMeanColor[neighbourCellNum, 2] - pixelMeanColor[myCellNum, 2], 2);

            // Distance between two cells' current means, meaningful only while pixelMeanColor
            // matches the current numbering.
            return (int)Math.Sqrt(x1 + y1 + z1);
        }

        // Used for grouping cells around a centroid color
        private int CellEuclideanDistance(int myCellNum, byte[] centroidColor)
        {
            // Copies the cell's mean into an array so ColorEuclideanDistance can be reused.
            return ColorEuclideanDistance(new byte[] { pixelMeanColor[myCellNum, 0], pixelMeanColor[myCellNum, 1], pixelMeanColor[myCellNum, 2] }, centroidColor);
        }

        // Used for comparing two centroid colors
        private int ColorEuclideanDistance(byte[] color1, byte[] color2)
        {
            double x1 = Math.Pow(color2[0] - color1[0], 2);
            double y1 = Math.Pow(color2[1] - color1[1], 2);
            double z1 = Math.Pow(color2[2] - color1[2], 2);

            return (int)Math.Sqrt(x1 + y1 + z1);
        }

        /// <summary>
        /// Recomputes the mean colour of every non-empty cell from the original pixels and stores
        /// it under the number its first pixel has in allPixelCellNums.
        /// </summary>
        private void MeanPixelColor()
        {
            int blue, green, red;
            foreach (List<Pixel> cell in allCells)
            {
                // If not a dead cell
                if (cell.Count > 0)
                {
                    // Calculate the mean rgb value
                    blue = 0; green = 0; red = 0;
                    int cell_number;
                    // Sums stay within int while a cell has fewer than about 8.4 million pixels,
                    // since each adds at most 255 per channel.
                    foreach (Pixel p in cell)
                    {
                        blue += allOriginalPixels[p.Y, p.X, 0];
                        green += allOriginalPixels[p.Y, p.X, 1];
                        red += allOriginalPixels[p.Y, p.X, 2];
                    }

                    // Get cell number for mean color update
                    cell_number = allPixelCellNums[cell[0].Y, cell[0].X];
                    // Integer division truncates: a blue sum of 1001 over 4 pixels gives 250.
                    pixelMeanColor[cell_number, 0] = (byte)(blue / cell.Count);
                    pixelMeanColor[cell_number, 1] = (byte)(green / cell.Count);
                    pixelMeanColor[cell_number, 2] = (byte)(red / cell.Count);
                }
            }
        }

        /// <summary>
        /// Same as MeanPixelColor for one cell, called right after a merge while numbers still
        /// equal indices; the cell must hold at least one pixel.
        /// </summary>
        private void MeanCellColor(List<Pixel> cell)
        {
            // Calculate the mean rgb value
            int blue = 0, green = 0, red = 0;
            int cell_number;
            foreach (Pixel p in cell)
            {
                blue += allOriginalPixels[p.Y, p.X, 0];
                green += allOriginalPixels[p.Y, p.X, 1];
                red += allOriginalPixels[p.Y, p.X, 2];
            }

            // Get cell number for mean color update
            cell_number = allPixelCellNums[cell[0].Y, cell[0].X];
            pixelMeanColor[cell_number, 0] = (byte)(blue / cell.Count);
            pixelMeanColor[cell_number, 1] = (byte)(green / cell.Count);
            pixelMeanColor[cell_number, 2] = (byte)(red / cell.Count);
        }

        // Update a cell list after moving pixel(s) from one cell to another
        private void UpdateAllCells()
        {
            List<Pixel> updatingCell;
            // Remove any cell with pixel count equal to 0
            // Cells created by the merges
            for (int i = 0; i < allCells.Count; ++i)
            {
                // The while removes a run of empty lists at i without skipping any, because each
                // removal shifts the next list into position i.
                while (i < allCells.Count && allCells[i].Count == 0)
                    allCells.RemoveAt(i);
            }

            // Renumbers every pixel to its list index, so numbers become 0 to Count - 1 and the
            // means in pixelMeanColor are stale until MeanPixelColor runs.
            for (int i = 0; i < allCells.Count; ++i)
            {
                updatingCell = allCells[i];
                for (int j = 0; j < updatingCell.Count; ++j)
                    allPixelCellNums[updatingCell[j].Y, updatingCell[j].X] = i;
            }
        }

        private void CalculateFinalCellNumbers()
        {
            // Make a copy of allCells Pixels
            finalAllCells = allCells.ConvertAll(cell => new List<Pixel>());
            // Copies each pixel list into a new list, so joining cells in allCells below leaves
            // finalAllCells as separate regions.
            for (int i = 0; i < allCells.Count; ++i)
            {
                for (int j = 0; j < allCells[i].Count; ++j)
                    finalAllCells[i].Add(allCells[i][j]);
            }

            // Merge close cells now that cell and color count are final
            // Create a new path for each cell
            cellMapCellNumber = new int[allCells.Count];
            // Each non-empty cell absorbs every later non-empty cell whose mean is within 10.
            // Cells of one k-means cluster are 0 apart and always end in the same group. Means are
            // not recomputed here, so comparisons use the absorbing cell's own colour.
            for (int i = 0; i < allCells.Count; ++i)
            {
                if (allCells[i].Count > 0)
                {
                    for (int j = i + 1; j < allCells.Count; ++j)
                    {
                        if (allCells[j].Count > 0)
                        {
                            // If it is the same color as the main cell
                            if (CellEuclideanDistance(i, j) < 10)
                            {
                                foreach (var p in allCells[j])
                                {
                                    allPixelCellNums[p.Y, p.X] = i;
                                    allCells[i].Add(p);
                                }

                                allCells[j].Clear();

                                // cellMapCellNumber records, for each absorbed cell, the cell it
                                // joined, and for the others their own index.
                                cellMapCellNumber[j] = i;
                            }
                            else
                            {
                                cellMapCellNumber[j] = j;
                            }
                        }
                    }
                }
            }
        }

        private void FinalUpdateAllCells()
        {
            // Remove any cell with pixel count equal to 0
            // Cells created by the merges
            bool in_change = true;
            // Removes empty lists and lowers every cellMapCellNumber entry above the removed
            // index, so entries keep pointing at the same cell: with lists [A, empty, B], B's
            // entry 2 becomes 1.
            while (in_change)
            {
                in_change = false;
                for (int i = 0; i < allCells.Count; ++i)
                {
                    if (allCells[i].Count == 0)
                    {
                        for (int j = 0; j < cellMapCellNumber.Count(); ++j)
                        {
                            if (cellMapCellNumber[j] > i)
                                cellMapCellNumber[j]--;
                        }
                        allCells.RemoveAt(i);
                        // Steps back so the list shifted into index i is checked too.
                        i--;
                        in_change = true;
                    }
                }
            }

            List<Pixel> updatingCell;

            // Each remaining list is one colour, so after this renumbering allPixelCellNums holds
            // colour numbers, which labels, buttons and clicks use.
            for (int i = 0; i < allCells.Count; ++i)
            {
                updatingCell = allCells[i];
                for (int j = 0; j < updatingCell.Count; ++j)
                    allPixelCellNums[updatingCell[j].Y, updatingCell[j].X] = i;
            }
        }
        
        /// <summary>
        /// Paints every pixel with the final mean colour of its colour number and shows the result.
        /// </summary>
        private void CreateImage()
        {
            byte blue, green, red;
            for (int h = 0; h < origPixelHeight; ++h)
            {
                for (int w = 0; w < origPixelWidth; ++w)
                {
                    blue = pixelMeanColor[allPixelCellNums[h, w], 0];
                    green = pixelMeanColor[allPixelCellNums[h, w], 1];
                    red = pixelMeanColor[allPixelCellNums[h, w], 2];
                    // Overwrites allOriginalPixels, so the source pixels are no longer available
                    // after this.
                    allOriginalPixels[h, w, 0] = blue;
                    allOriginalPixels[h, w, 1] = green;
                    allOriginalPixels[h, w, 2] = red;
                    allOriginalPixels[h, w, 3] = 255;
                }
            }

            // Convert the pixels as byte array
            byte[] pixels1d = new byte[origPixelHeight * origPixelWidth * 4];

            int i = 0;
            for (int h = 0; h < origPixelHeight; ++h)
                for (int w = 0; w < origPixelWidth; ++w)
                    for (int j = 0; j < 4; ++j)
                        pixels1d[i++] = allOriginalPixels[h, w, j];

            Int32Rect rect = new Int32Rect(0, 0, origPixelWidth, origPixelHeight);
            int stride = 4 * origPixelWidth;
            // Overwrite the current image
            colorPBNImage.WritePixels(rect, pixels1d, stride, 0);
            // Shown only briefly, since EdgeDetect replaces the source with the outline right
            // after the build.
            PBNImage.Source = colorPBNImage;
        }

    }
}
