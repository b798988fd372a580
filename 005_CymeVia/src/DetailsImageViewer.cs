/*
 * Shows a package's screenshots one at a time with its logo and title. The user moves through them
 * with the previous and next buttons or the Left, Right, Home and End keys, and Escape closes the
 * window. Only images with a non-null Source are kept, and iCurrentScreen indexes that kept list.
 * ShowImageAtIndex draws the shot at that index as a uniformly stretched background, updates the
 * position label, hides the arrow at either end and fades the image in over 300 ms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using CyviVia.ClientRollingLog;
using CymeVia.Resources;

namespace CymeVia {

    /// <summary>
    /// Interaction logic for DetailsImageViewer.xaml
    /// </summary>
    public partial class DetailsImageViewer : Window {

        private List<Image> _screenShots;
        private int iCurrentScreen;
        private string _title = string.Empty;

        /// <summary>
        /// The last valid index: 3 shots give 2, an empty list gives -1, and a list that was never
        /// created gives 0.
        /// </summary>
        private int ZeroBasedScreenShotCount
        {
            get
            {
                if (_screenShots == null)
                {
                    return 0;
                }
                return _screenShots.Count() - 1;
            }
        }

        /// <summary>
        /// This constructor never creates _screenShots, so the list stays null.
        /// </summary>
        public DetailsImageViewer() {
            InitializeComponent();
            Init();
        }

        public DetailsImageViewer(Image logo, Image screen0, Image screen1, Image screen2, int currentScreen, string title) {
            // The lambda reads _screenShots only when it is called, so it can be built before the
            // list is created a few lines below.
            Action<Image> addFunc = new Action<Image>((image) => { if (image.Source != null) { _screenShots.Add(image); } });
            InitializeComponent();
            Init();

            screenShotPackageLogo.Source = logo.Source;

            _screenShots = new List<Image>();
            addFunc(screen0);
            addFunc(screen1);
            addFunc(screen2);

            // The slot index becomes that slot's place among the shots kept; a slot without an
            // image shows nothing until the user navigates.
            iCurrentScreen = _screenShots.IndexOf(new[] { screen0, screen1, screen2 }.ElementAtOrDefault(currentScreen));
            screenShotPackageTitle.Text = title;
            // With only slots 1 and 2 filled and currentScreen 2, iCurrentScreen is 1 and the
            // second kept shot appears. With currentScreen 0 it is -1, and the call returns
            // without drawing.
            ShowImageAtIndex();
        }

        /// <summary>
        /// Keys are handled in PreviewKeyDown so the window sees them before a focused child
        /// control. Left and Right reuse the button handlers with null arguments, and Home and End
        /// skip the redraw when already at that end.
        /// </summary>
        private void Init() {
            PreviewKeyDown += (s, e) => {
                switch (e.Key) {
                    case Key.Escape:
                        Close();
                        return;
                    case Key.Left:
                        buttonPrevious_MouseLeftButtonUp(null, null);
                        return;
                    case Key.Right:
                        buttonNext_MouseLeftButtonUp(null, null);
                        return;
                    case Key.Home:
                        if (iCurrentScreen == 0) { return; }
                        iCurrentScreen = 0;
                        ShowImageAtIndex();
                        return;
                    case Key.End:
                        if (iCurrentScreen != ZeroBasedScreenShotCount) {
                            iCurrentScreen = ZeroBasedScreenShotCount;
                            ShowImageAtIndex();
                        }
                        return;
                    case Key.Up:
                        return;
                    default:
                        return;
                }
            };
        }

        private void ShowImageAtIndex()
        {
            // An index of -1 (no chosen shot) or past the end draws nothing and leaves the current
            // image and label as they are.
            if ((iCurrentScreen > ZeroBasedScreenShotCount) || (iCurrentScreen < 0))
                return;

            if (ZeroBasedScreenShotCount < iCurrentScreen)
                return;

            try
            {
                // The label is 1-based; for example, index 0 of 3 shots is formatted with 1 and 3.
                screenShotFormatter.Content = string.Format(UIStrings.ScreenShotFormatter, iCurrentScreen + 1, _screenShots.Count());

                buttonPrevious.Visibility = iCurrentScreen > 0 ? Visibility.Visible : Visibility.Hidden;
                buttonNext.Visibility = iCurrentScreen < ZeroBasedScreenShotCount ? Visibility.Visible : Visibility.Hidden;

                ImageBrush imageBrush = new ImageBrush();
                imageBrush.Stretch = Stretch.Uniform;
                imageBrush.ImageSource = _screenShots[iCurrentScreen].Source;
                canvasViewScreenShot.Background = imageBrush;

                // The animation restarts from 0 on each call, so every newly shown shot fades in.
                DoubleAnimation animation = new DoubleAnimation()
                {
                    From = 0,
                    To = 1,
                    Duration = TimeSpan.FromMilliseconds(300)
                };
                canvasViewScreenShot.BeginAnimation(OpacityProperty, animation); 
            }
            catch (Exception e)
            {
                // A failure is only logged, and the window keeps whatever it showed before.
                RollingLog.Log("ShowImageAtIndex: Got an exception trying to show the current screenshot, exception was: [{0}]", e.Message);
            }
        }

        /// <summary>
        /// Stepping below 0 clamps to 0 without redrawing. From -1 it goes to -2 and is clamped, so
        /// Previous shows nothing there, while Next from -1 shows the first kept shot.
        /// </summary>
        private void buttonPrevious_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            iCurrentScreen--;
            if (iCurrentScreen < 0) {
                iCurrentScreen = 0;
            }
            else {
                ShowImageAtIndex();
            }
        }

        /// <summary>
        /// At the last index, Next leaves the index and the image unchanged.
        /// </summary>
        private void buttonNext_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            iCurrentScreen++;
            if (iCurrentScreen > ZeroBasedScreenShotCount) {
                iCurrentScreen = ZeroBasedScreenShotCount;
            }
            else {
                ShowImageAtIndex();
            }
        }
    }
}
