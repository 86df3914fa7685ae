/*
 * Code-behind for a session screen that draws a circular progress gauge with SkiaSharp and sizes
 * its labels and padding to the page and display. The constructor pushes the current activity's
 * duration and session id into the view model before creating it, and the page forwards appearing,
 * app resume and back-button events to that view model. Setting GaugeAngle invalidates the canvas,
 * the paint handler stores the surface arguments in _args, and DrawGaugeAsync reads them back to
 * draw the track and progress arcs. _deviceWidth and _deviceHeight are refreshed on each paint and
 * feed the factored-size helpers.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using BrimeRel.Models;
using BrimeRel.ViewModels;
using Xamarin.Essentials;
using BrimeRel.Views.PopupDialogs;
using System.Diagnostics;
using BrimeRel.Themes;

namespace BrimeRel.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SessionPage : ContentPage
    {
        private string LTAG = "SessionPage.xaml.cs";
        /// <summary>
        /// Its numeric value, through Convert.ChangeType, is the divisor and multiplier in
        /// AngleToSecond and SecondToAngle.
        /// </summary>
        private SessionPage.Duration _duration = Duration.DURATION_01;
        private int _heartRate = 80;

        public SessionPage.Duration SessionDuration
        {
            get { return _duration; }
            set
            {
                _duration = value;
                OnPropertyChanged(nameof(SessionDuration));
            }
        }

        public int HeartRate
        {
            get { return _heartRate; }
            set
            {
                _heartRate = value;
                OnPropertyChanged(nameof(HeartRate));
            }
        }

        private ImageSource _imageSource;

        public ImageSource ImageState
        {
            get { return _imageSource; }
            set
            {
                _imageSource = value;
                OnPropertyChanged(nameof(ImageState));
            }
        }

        /// <summary>
        /// Evaluated once per page instance, so a theme change takes effect only on a new page; the
        /// prefix is joined with a file name to form a manifest resource name.
        /// </summary>
        string EmbbededImageLocation { get; } = "BrimeRel.Images." + BrimeRel.Themes.ThemeManager.CurrentThemeFile();

        private const string TAG = "SessionPage >>>>>>>>>>>> ";

        private const int MaxCircleArc = 360;

        private const string GoalTimeUndef = "--:--";

        /// <summary>
        /// Reference dimensions the gauge geometry is scaled against; refRadius divides the smaller
        /// canvas side when computing the track inset.
        /// </summary>
        private const float refRadius = 825.56f;
        private const int refshift = 90;

        private const float refHeight = 1080f;
        private const float refWidth = 632f;

        private SKPaintSurfaceEventArgs _args;

        private float _deviceHeight;

        private float _deviceWidth;

        private float _gaugeAngle;

        /// <summary>
        /// The view model's static Duration and SessionID must be set before it is constructed,
        /// which is why they are assigned first; the activity value is multiplied by 60, so 5
        /// becomes 300.
        /// </summary>
        public SessionPage()
        {
            NavigationPage.SetHasNavigationBar(this, false);

            InitializeComponent();

            SizeChanged += OnContentPageSizeChanged;

            int tempD = 0;
            tempD = App.currentActivity.Duration;
            SessionPageViewModel.Duration = 60 * tempD;
            SessionPageViewModel.SessionID = App.currentActivity.SessionID;
            BindingContext = new SessionPageViewModel();

            // The view model's OnAppearing runs on every Appearing event of this page, in addition
            // to the resume subscription below.
            Appearing += ((SessionPageViewModel)BindingContext).OnAppearing;

        }

        /// <summary>
        /// The resume subscription is added here and removed in OnDisappearing, so the pair must
        /// stay balanced or the handler would run repeatedly or while the page is hidden.
        /// </summary>
        protected override void OnAppearing()
        {
            (Application.Current as App).OnResumeHandler += ((SessionPageViewModel)BindingContext).OnAppearing;
            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            (Application.Current as App).OnResumeHandler -= ((SessionPageViewModel)BindingContext).OnAppearing;
            base.OnDisappearing();
        }

        /// <summary>
        /// Label font sizes follow the smaller page side: width 400 and height 700 give 56 for the
        /// elapsed time and 48 for the heart rate.
        /// </summary>
        private void OnContentPageSizeChanged(object sender, EventArgs e)
        {

            var height = (sender as SessionPage).Height;
            var width = (sender as SessionPage).Width;


            // Layout can report non-positive sizes before the first pass, and those would yield
            // zero or negative font sizes.
            if (height > 0 && width > 0)
            {
                elapseTimeLabel.FontSize = Math.Round((Math.Min(width, height) * 0.14));
                heartRateLabel.FontSize = Math.Round((Math.Min(width, height) * 0.12));
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "elapseTimeLabel.FontSize = " + elapseTimeLabel.FontSize.ToString());
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "heartRateLabel.FontSize = " + heartRateLabel.FontSize.ToString());
            }

            var mainDisplayInfo = DeviceDisplay.MainDisplayInfo;
            var density = mainDisplayInfo.Density;
            var screenWidth = mainDisplayInfo.Width;
            var screenHeight = mainDisplayInfo.Height;

            // Horizontal margin is 1.25 percent of the display width in pixels, so 1080 gives 13;
            // vertical margin is 25 below 1356 pixels of height, 5 from 1356 and 0 from 2392 up.
            int screenHorizontalMargin = (int)((1.25f * 0.01f) * screenWidth);
            int screenVerticalMargin   = 25;
            if (screenHeight >= 1356)
                screenVerticalMargin = 5;
            if (screenHeight >= 1920)
                screenVerticalMargin = 5;
            if (screenHeight >= 2392)
                screenVerticalMargin = 0;
            squareAsoluteLayout.Padding = new Thickness(screenHorizontalMargin, screenVerticalMargin, screenHorizontalMargin, 0);
        }

        public float GaugeAngle
        {
            get
            {
                return _gaugeAngle;
            }
            set
            {
                // Only a real change redraws, so assigning the same angle repeatedly costs no
                // repaint.
                if (_gaugeAngle != value)
                {
                    _gaugeAngle = value;
                    OnGaugeAnglePropertyChanged();
                }
            }
        }

        protected override bool OnBackButtonPressed()
        {
            return ((SessionPageViewModel)BindingContext).OnBackButtonPressed();
        }

        /// <summary>
        /// Invalidating the surface makes the canvas raise its paint event, which ends in
        /// DrawGaugeAsync.
        /// </summary>
        protected virtual void OnGaugeAnglePropertyChanged()
        {
            canvas?.InvalidateSurface();
        }

        private async void OnCanvasViewPaintSurfaceAsync(object sender, SKPaintSurfaceEventArgs args)
        {
            // DrawGaugeAsync reads the surface and size from this field, so it has to be assigned
            // before the call.
            _args = args;

            SKCanvasView skCanvasView = (SKCanvasView)sender;
            await DrawGaugeAsync(skCanvasView);
        }

        /// <summary>
        /// Returns the first PopupDialogView among the direct children of the named ContentView, or
        /// null if none is found.
        /// </summary>
        public PopupDialogView FindDialogView(string name)
        {
            PopupDialogView dialogView = null;
            var mainGrid = (Layout)Content;
            var navigationContainer = this.FindByName<ContentView>(name);
            var navigationContainerGrid = ((Layout)navigationContainer);
            foreach (var view in navigationContainerGrid.Children)
            {
                if (view is PopupDialogView)
                {
                    dialogView = (PopupDialogView) view;
                    break;
                }

            }
            return dialogView;
        }

        /// <summary>
        /// Sweeps the gauge up from 0 in steps of 50 while below progress, then down from progress
        /// while not negative, then sets 0; for 360 that is 0 to 350, 360 down to 10, then 0, each
        /// step after about one millisecond.
        /// </summary>
        private async void AnimateProgress(int progress)
        {
            GaugeAngle = 1f;
            int counter = 0;
            while (counter < progress)
            {
                GaugeAngle = counter;
                await Task.Delay(1);
                counter = counter + 50;
            }
            counter = progress;
            while (counter >= 0)
            {
                GaugeAngle = counter;
                await Task.Delay(1);
                counter = counter - 50;
            }

            GaugeAngle = 0;
        }

        private void InitiateProgressUpdate()
        {
            AnimateProgress(MaxCircleArc);
        }

        /// <summary>
        /// Lays the gauge out as a square centred on the canvas and draws arcs whose split depends
        /// on GaugeAngle; any exception is logged and a completed task is still returned, so the
        /// paint handler never sees a failure.
        /// </summary>
        public Task DrawGaugeAsync(SKCanvasView skCanvasView)
        {
            try
            {
                var info = _args.Info;
                var canvas = _args.Surface.Canvas;
                _deviceHeight = info.Height;
                _deviceWidth = info.Width;

                canvas.Clear();

                var treatmentImagefileResource = EmbbededImageLocation + ".treatmentCircle.png";

                using (Stream stream = GetType().GetTypeInfo().Assembly.GetManifestResourceStream(treatmentImagefileResource))
                    _ = SKBitmap.Decode(stream);

                
                var refYtranslate = GetFactoredHeight(1);
                var refXtranslate = GetFactoredWidth(1);

                int bitmapRadius = 0;

                float shift = bitmapRadius;

                int textColumnX;
                int textColumnY;

                int circleWidth;
                int circleHeight;
                // Portrait case: width 600 and height 1000 give a vertical offset of 200 and a
                // square from y 200 to 800 spanning the full width.
                if (_deviceWidth <= _deviceHeight)
                {
                    bitmapRadius = (int)Math.Round((_deviceWidth / 2));

                    shift = (float)Math.Round((_deviceWidth / 2) + ((_deviceHeight - _deviceWidth) / 2));
                    textColumnX = 0;
                    textColumnY = (int)Math.Round(((_deviceHeight - _deviceWidth) / 2));

                    circleWidth = (int)_deviceWidth;
                    circleHeight = (int)textColumnY + (2 * bitmapRadius);
                }
                else
                {
                    // Landscape case: width 1000 and height 600 give shift 300 and x offset 200,
                    // so the square spans x 200 to 800 and the full height.
                    bitmapRadius = (int)Math.Round(((_deviceHeight / 2) + ((_deviceWidth - _deviceHeight) / 2)));

                    shift = (float)Math.Round((_deviceHeight / 2));
                    textColumnY = 0;
                    textColumnX = (int)Math.Round(((_deviceWidth - _deviceHeight) / 2));

                    circleHeight = (int)_deviceHeight;
                    circleWidth = (int)((textColumnX + (2 * shift)));
                }

                SKPaint outerCirclePaint = new SKPaint
                {
                    Style = SKPaintStyle.Stroke,
                    Color = ((Color)Application.Current.Resources["BackCircleColor"]).ToSKColor(),
                    StrokeWidth = (float)(15 * RefDevice.Scaling),
                    StrokeCap = SKStrokeCap.Butt
                };

                SKPaint innerCirclePaint = new SKPaint
                {
                    Style = SKPaintStyle.Stroke,
                    Color = ((Color)Application.Current.Resources["ActiveColor"]).ToSKColor(),
                    StrokeWidth = (float)(15 * RefDevice.Scaling),
                    StrokeCap = SKStrokeCap.Round
                };


                SKPaint innerCircleBackgroundPaint = new SKPaint
                {
                    Style = SKPaintStyle.Stroke,
                    Color = ((Color)Application.Current.Resources["BackgroundColor"]).ToSKColor(),
                    StrokeCap = SKStrokeCap.Butt
                };

                SKPaint innerCircleHighlightPaint = new SKPaint
                {
                    Style = SKPaintStyle.Stroke,
                    Color = ((Color)Application.Current.Resources["ActiveColor"]).ToSKColor().WithAlpha(143),
                    StrokeWidth = innerCirclePaint.StrokeWidth * 2f,
                    StrokeCap = SKStrokeCap.Butt,
                    MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 5)

                };
                // The cap is applied after the highlight paint copied the stroke width and before
                // the glow paint does, so only the glow follows the capped width.
                if (innerCirclePaint.StrokeWidth > 28)
                {
                    innerCirclePaint.StrokeWidth = 28;
                }

                SKPaint innerCircleGlowPaint = new SKPaint
                {
                    Style = SKPaintStyle.Stroke,
                    Color = ((Color)Application.Current.Resources["ActiveColor"]).ToSKColor().WithAlpha(143),
                    StrokeWidth = innerCirclePaint.StrokeWidth * 2.5f,
                    StrokeCap = SKStrokeCap.Butt,
                    MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 25)

                };

                // Insets the track from the square in proportion to its smaller side: 600 gives
                // about 65.4, rounded to 65 on each edge.
                var trackPadding = (float)(90f) * Math.Min(_deviceHeight, _deviceWidth) / refRadius;
                // This local hides the class constant of the same name, so the offset used below
                // is zero.
                float refshift = 0f;
                var circleBounds = new SKRect((float)(textColumnX + (int)Math.Round(trackPadding)), (float)(textColumnY + (int)Math.Round(trackPadding)), (float)(circleWidth - (int)Math.Round(trackPadding)), (float)(circleHeight - (int)Math.Round(trackPadding)));
                var innerCircleBounds = new SKRect((float)textColumnX, (float)textColumnY + refshift, (float)circleWidth, (float)circleHeight + refshift);
                // Under the Mask theme the track arc is drawn nearly transparent.
                if (BrimeRel.Themes.ThemeManager.CurrentTheme() == ThemeManager.Themes.Mask)
                {
                    outerCirclePaint.Color = outerCirclePaint.Color.WithAlpha(30);
                }

                SKPath pathCircles = new SKPath();

                // Skia measures angles clockwise from three o'clock, so this arc ends at twelve
                // o'clock and extends GaugeAngle degrees back from it; at 90 it covers nine to
                // twelve o'clock.
                pathCircles.AddArc(circleBounds, -90 - (float)(GaugeAngle), (float)(GaugeAngle));
                canvas.DrawPath(pathCircles, outerCirclePaint);

                SKPath pathInnerFullCircles = new SKPath();

                // The active arc fills the rest of the circle starting one degree past twelve and
                // stopping two degrees short, leaving a one-degree gap at each end; at 0 it is a
                // full ring, and from 360 on nothing is drawn.
                if (GaugeAngle < 360)
                {
                    if (GaugeAngle == 0)
                        pathInnerFullCircles.AddArc(circleBounds, -90, 360 - (float)(GaugeAngle));
                    else
                        pathInnerFullCircles.AddArc(circleBounds, -89, 360 - (float)(GaugeAngle) - 2);
                    canvas.DrawPath(pathInnerFullCircles, innerCircleGlowPaint);
                    canvas.DrawPath(pathInnerFullCircles, innerCirclePaint);
                }

                return Task.FromResult<object>(null);
            }
            catch (Exception e)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, e.StackTrace);
                return Task.FromResult<object>(null);
            }
        }

        /// <summary>
        /// Maps an angle to seconds by proportion of the full circle: a duration value of 300 and
        /// 90 degrees give 75.
        /// </summary>
        public float AngleToSecond(float angle)
        {
            return (((int)Convert.ChangeType(this.SessionDuration, typeof(int)) * angle) / 360);
        }

        /// <summary>
        /// Integer arithmetic truncates the result: 100 seconds of 300 gives 120, and 101 gives 121
        /// rather than 121.2.
        /// </summary>
        private float SecondToAngle(int second)
        {
            return second * MaxCircleArc / (int)Convert.ChangeType(this.SessionDuration, typeof(int));
        }

        /// <summary>
        /// Scales a value designed for a 1080-high reference to the last painted canvas height, so
        /// 1 on a 540-high canvas is 0.5; results depend on a paint having happened first.
        /// </summary>
        public float GetFactoredHeight(int value)
        {
            return ((value * _deviceHeight) / refHeight);
        }

        public float GetFactoredWidth(int value)
        {
            return ((value * _deviceWidth) / refWidth);
        }

        /// <summary>
        /// Scaled stroke widths are forced odd: 4 scaled to 6 becomes 7, while 5 scaled to 7 stays
        /// 7.
        /// </summary>
        public static int ScaleStroke(int val)
        {
            var rounded = (int)Math.Round(val * skiascaling);
            if (rounded % 2 == 0) // must not be even
                rounded += 1;
            return rounded;
        }

        public void FocusOnFirstPlay()
        {
            startPauseStopImage.MySetFocus();

        }

        public void FocusOnContinue()
        {
            // Returning false from the callback makes the timer fire once, setting focus after
            // half a second.
            Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
            {
                startImage.MySetFocus();
                return false;
            });
        }

    }
}
