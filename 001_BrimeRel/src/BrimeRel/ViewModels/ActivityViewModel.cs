/*
 * Shows the signed-in user's past activity sessions as a vertical-bar chart drawn with SkiaSharp,
 * one slot per hour, weekday or day of the month. The date commands change plotType and
 * plotTimeRef. ShowDateRange then turns them into startDate, endDate and the CurrentPeriod label,
 * and GetHistorical fills the static SessionList from generated data, a server request answered in
 * EndActivityList, or the local database. Each load ends with InvalidateSurface, which leads to
 * OnPainting and DrawPlotASync; the drawing records each bar's position in LineList. OnTouch or
 * OnPlotEnum then pick an index shared by both lists, GetSessionInfos fills the detail properties,
 * and OnLaunch sets the flag that OnAllReady uses to open the chosen care. IsNavigating_m acts as
 * a lock taken by the commands and released at the end of each load or dialog path.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using Device = Xamarin.Forms.Device;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using System.Reflection;

using BrimeRel.Models;
using BrimeRel.Themes;
using BrimeRel.DependencyServices;
using BrimeRel.Views;
using ObviFen;

namespace BrimeRel.ViewModels
{
    public class ActivityViewModel : BLEConnectedViewModel
    {
        /// <summary>
        /// Every pixel size, text size and stroke width below is multiplied by this factor, which
        /// is 0.7 times the device scaling; for example a Scaling of 2 gives 1.4, so ytopmargin
        /// becomes round(68 * 1.4) = 95.
        /// </summary>
        private static readonly double skiascaling = 0.7 * RefDevice.Scaling;

        private String plotaccess_m;
        /// <summary>
        /// Accessibility description of the whole chart, set after each load to the "activityplot"
        /// text, the period and the session count in parentheses.
        /// </summary>
        public String PlotAccess
        {
            get
            {
                return plotaccess_m;
            }
            set
            {
                if (value != plotaccess_m)
                {
                    plotaccess_m = value;
                    OnPropertyChanged("PlotAccess");
                }
            }
        }
        private String selectedactivityaccess_m;
        /// <summary>
        /// Spoken summary of the selected session, built in GetSessionInfos from SelectedDate, the
        /// care name and SelectedDuration, and passed to AnnounceAccessibility.
        /// </summary>
        public String SelectedActivityAccess
        {
            get
            {
                return selectedactivityaccess_m;
            }
            set
            {
                if (value != selectedactivityaccess_m)
                {
                    selectedactivityaccess_m = value;
                    OnPropertyChanged("SelectedActivityAccess");
                }
            }
        }
        private String currentperiod_m;
        /// <summary>
        /// Human-readable label of the displayed period, written only by ShowDateRange in a form
        /// that depends on the chart type and culture.
        /// </summary>
        public String CurrentPeriod
        {
            get
            {
                return currentperiod_m;
            }
            set
            {
                if (value != currentperiod_m)
                {
                    currentperiod_m = value;
                    OnPropertyChanged("CurrentPeriod");
                }
            }
        }
        /// <summary>
        /// Set by OnLaunch when the user asks to start the selected session; OnAllReady acts only
        /// while it is true, and the permission-refusal callback in OnAppearing clears it.
        /// </summary>
        private bool isCareChosen_m = false;
        /// <summary>
        /// SelectM and SelectS are the month/week toggle states; OnPlotTypeChanged keeps exactly
        /// one of them true, and month is the default because plotType starts at Month.
        /// </summary>
        private bool selectM_m = true;
        public bool SelectM
        {
            get
            {
                return selectM_m;
            }
            set
            {
                if (value != selectM_m)
                {
                    selectM_m = value;
                    OnPropertyChanged("SelectM");
                }
            }
        }
        private bool selectS_m = false;
        public bool SelectS
        {
            get
            {
                return selectS_m;
            }
            set
            {
                if (value != selectS_m)
                {
                    selectS_m = value;
                    OnPropertyChanged("SelectS");
                }
            }
        }
        /// <summary>
        /// Abbreviated day names of the current culture; in .NET index 0 is Sunday, which the
        /// week-axis labelling relies on to put Sunday in the last slot.
        /// </summary>
        private readonly string[] dayshortname = DependencyService.Get<ILocalize>().GetCurrentCultureInfo().DateTimeFormat.AbbreviatedDayNames;
        private String selecteddate_m = "";
        /// <summary>
        /// Long date of the selected session followed by " :", or empty when nothing is selected
        /// (see ResetSelectedSession).
        /// </summary>
        public String SelectedDate
        {
            get
            {
                return selecteddate_m;
            }
            set
            {
                if (value != selecteddate_m)
                {
                    selecteddate_m = value;
                    OnPropertyChanged("SelectedDate");
                }
            }
        }
        private String selectedduration_m = "";
        /// <summary>
        /// Localized "duration" text plus the session's minutes, or empty when nothing is selected.
        /// </summary>
        public String SelectedDuration
        {
            get
            {
                return selectedduration_m;
            }
            set
            {
                if (value != selectedduration_m)
                {
                    selectedduration_m = value;
                    OnPropertyChanged("SelectedDuration");
                }
            }
        }
        private ImageSource selectedcare_m;
        /// <summary>
        /// Image of the selected session's care decoded from base64; a null value means no
        /// selection, which OnPageAccessibilityChanged uses to decide LaunchAccess.
        /// </summary>
        public ImageSource SelectedCare
        {
            get
            {
                return selectedcare_m;
            }
            set
            {
                if (value != selectedcare_m)
                {
                    selectedcare_m = value;
                    OnPropertyChanged("SelectedCare");
                }
            }
        }

        /// <summary>
        /// Arguments of the most recent paint event; DrawPlotASync draws onto this surface, so it
        /// can only run after OnPainting has stored a value.
        /// </summary>
        private SKPaintSurfaceEventArgs args;
        /// <summary>
        /// The canvas being drawn on; every data or selection change calls its InvalidateSurface so
        /// the chart is repainted.
        /// </summary>
        private readonly SKCanvasView canvasView_m;
        /// <summary>
        /// Holds a ChartType value as an int; it starts at Month, and OnPlotTypeChanged switches
        /// between Month and Week.
        /// </summary>
        public int plotType = (int)ChartType.Month;
        /// <summary>
        /// Any moment inside the displayed period; the date commands shift it and ShowDateRange
        /// derives startDate and endDate from it.
        /// </summary>
        public DateTime plotTimeRef;

        /// <summary>
        /// Upper limit of the y scale in minutes. It starts at 60, each data source resets or
        /// raises it, and DrawPlotASync rounds it up to a multiple of 5.
        /// </summary>
        private int maxval = 60;
        /// <summary>
        /// Sessions of the displayed period, in the order the data source produced them; its
        /// indexes match LineList and selectedLine, and the constructor replaces it with a new
        /// list.
        /// </summary>
        public static List<HistoricItem> SessionList = null;
        /// <summary>
        /// Pixel x and bar-top y of each drawn session, rebuilt on every paint in SessionList order
        /// so that touch hit-testing can map a point back to a SessionList index.
        /// </summary>
        public static List<SessionLine> LineList = null;
        /// <summary>
        /// Index into SessionList of the highlighted bar, -1 for none; GetHistorical resets it
        /// whenever the data is reloaded.
        /// </summary>
        private int selectedLine = -1;
        /// <summary>
        /// Number of steps OnPlotEnum has taken backwards from the last session; GetHistorical
        /// resets it to 0.
        /// </summary>
        private int accessindex;

        /// <summary>
        /// Values 0, 1 and 2 are stored in plotType. PlotTypeChangeCommand does not pass these
        /// values: it sends 0 for month and any other number for week.
        /// </summary>
        public enum ChartType
        {
            Day,
            Week,
            Month,
        }

        public ICommand PaintCommand { private set; get; }
        public ICommand TouchCommand { private set; get; }
        public ICommand PlotTypeChangeCommand { private set; get; }
        public ICommand DateIncreaseCommand { private set; get; }
        public ICommand DateDecreaseCommand { private set; get; }
        public ICommand OnLaunchCommand { private set; get; }
        public ICommand OnPlotEnumCommand { private set; get; }

        /// <summary>
        /// Bounds of the displayed period. startDate is midnight of its first day and endDate is
        /// the last millisecond of its last day, as set by ShowDateRange.
        /// </summary>
        private DateTime startDate;
        private DateTime endDate;

        /// <summary>
        /// xmargin and plotheight are recomputed from the surface size on every draw and reused by
        /// OnTouch.
        /// </summary>
        private int xmargin;
        private int plotheight;
        /// <summary>
        /// Width of one x slot in pixels. Each draw overwrites this starting value, and OnTouch
        /// uses it, capped at 40, as the horizontal hit tolerance.
        /// </summary>
        private int xtickH = (int)Math.Round(10 * skiascaling * RefDevice.Scaling);
        /// <summary>
        /// Top gap above the chart; the plot area itself starts at ytopmargin + axisborder, which
        /// leaves room above it for hearts and the selected care image.
        /// </summary>
        private readonly int ytopmargin = (int)Math.Round(68 * skiascaling);
        /// <summary>
        /// Margin around the plot area on the bottom and right; the y-axis labels are centred in
        /// the right margin.
        /// </summary>
        private readonly int axisborder = (int)Math.Round(82 * skiascaling);
        private readonly int space = (int)Math.Round(10 * skiascaling);

        /// <summary>
        /// Week labels use the "chinese" typeface when the culture name contains "zh" and the
        /// "normal" typeface otherwise.
        /// </summary>
        private readonly SKTypeface normal = SKTypeface.FromStream(App.myAssetHelper.GetAssetPath("Kanit-Thin.ttf"));
        private readonly SKTypeface chinese = SKTypeface.FromStream(App.myAssetHelper.GetAssetPath("NotoSansCJKsc-Regular.otf"));
        /// <summary>
        /// Besides drawing labels, its TextSize is used to offset the y and x labels vertically,
        /// including labels drawn with other paints.
        /// </summary>
        private readonly SKPaint textPaint = new SKPaint
        {
            Color = ((Color)Application.Current.Resources["ActiveColor"]).ToSKColor(),
            TextSize = (int)Math.Round(50.0 * skiascaling),
            TextAlign = SKTextAlign.Center,
            IsAntialias = true,
        };
        private readonly SKPaint smalltextPaint = new SKPaint
        {
            Color = ((Color)Application.Current.Resources["ActiveColor"]).ToSKColor(),
            TextSize = (int)Math.Round(40.0 * skiascaling),
            TextAlign = SKTextAlign.Center,
            IsAntialias = true,
        };
        /// <summary>
        /// Kept apart from textPaint because DrawPlotASync switches its Typeface on every week-view
        /// draw, depending on the culture.
        /// </summary>
        private readonly SKPaint weekPaint = new SKPaint
        {
            Color = ((Color)Application.Current.Resources["ActiveColor"]).ToSKColor(),
            TextSize = (int)Math.Round(50.0 * skiascaling),
            TextAlign = SKTextAlign.Center,
            IsAntialias = true,
        };
        /// <summary>
        /// Thin passive-colour stroke for the guide line drawn above the selected bar up to the
        /// care image.
        /// </summary>
        private readonly SKPaint selectedPaint = new SKPaint
        {
            Color = ((Color)Application.Current.Resources["PassiveColor"]).ToSKColor(),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = (int)Math.Round(3 * skiascaling),
        };
        private readonly SKPaint unitPaint = new SKPaint
        {
            Color = ((Color)Application.Current.Resources["PassiveColor"]).ToSKColor(),
            TextSize = (int)Math.Round(30.0 * skiascaling),
            TextAlign = SKTextAlign.Center,
        };

        /// <summary>
        /// Width passes through ScaleStroke so it stays odd and the line stays centred on the bar's
        /// x.
        /// </summary>
        private readonly SKPaint plotLinePaint = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            Color = ((Color)Application.Current.Resources["ActiveColor"]).ToSKColor(),
            StrokeWidth = ScaleStroke(3),
        };
        private readonly SKPaint plotSelectedLinePaint = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            Color = ((Color)Application.Current.Resources["ActiveColor"]).ToSKColor(),
            StrokeWidth = ScaleStroke(11),
            StrokeCap = SKStrokeCap.Round,
        };
        /// <summary>
        /// Wide, blurred and semi-transparent stroke (alpha 143 of 255) drawn under the selected
        /// bar to give it a glow.
        /// </summary>
        private readonly SKPaint blurPaint = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            Color = ((Color)Application.Current.Resources["ActiveColor"]).ToSKColor().WithAlpha(143),
            StrokeWidth = ScaleStroke(19),
            StrokeCap = SKStrokeCap.Butt,
            MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 5),
        };
        /// <summary>
        /// One-pixel stroke for grid lines and axis ticks.
        /// </summary>
        private readonly SKPaint axisLinePaint = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            Color = ((Color)Application.Current.Resources["SeparatorColor"]).ToSKColor(),
            StrokeWidth = 1,
        };

        /// <summary>
        /// Wires the commands and sets the period to the one containing now. ShowDateRange must run
        /// before GetHistorical because the load reads startDate and endDate.
        /// </summary>
        public ActivityViewModel(SKCanvasView canvasView)
        {
            // LTAG is used as the tag for every log line written by this view model.
            LTAG = "ActivityPage";

            pageaccess_m = ServerTraduction.GetValue("activityscreen");

            canvasView_m = canvasView;
            PaintCommand = new Command<SKPaintSurfaceEventArgs>(OnPainting);
            TouchCommand = new Command<SKTouchEventArgs>(OnTouch);
            // The command parameter is parsed with Int32.Parse, so a non-numeric parameter throws
            // a FormatException before OnPlotTypeChanged runs.
            PlotTypeChangeCommand = new Command<string>((string number) => OnPlotTypeChanged(Int32.Parse(number)));
            DateIncreaseCommand = new Command(() => OnDateIncrease());
            DateDecreaseCommand = new Command(() => OnDateDecrease());
            OnLaunchCommand = new Command(() => OnLaunch());
            OnPlotEnumCommand = new Command(() => OnPlotEnum());

            plotTimeRef = DateTime.Now;

            // The shared static lists are replaced, so a new instance never draws data left over
            // from an earlier one.
            SessionList = new List<HistoricItem>();
            LineList = new List<SessionLine>();
            ShowDateRange();
            GetHistorical();
        }

        /// <summary>
        /// Paint handler bound to PaintCommand; it keeps the event arguments for DrawPlotASync and
        /// draws at once.
        /// </summary>
        private async void OnPainting(SKPaintSurfaceEventArgs args1)
        {
            args = args1;
            await DrawPlotASync();
        }

        /// <summary>
        /// Draws synchronously and returns an already completed task. The order is: grid and y
        /// labels, then x ticks and labels, then one bar per session. Any exception is logged and
        /// swallowed, so a failed draw leaves a partial chart instead of crashing the paint
        /// handler.
        /// </summary>
        public Task DrawPlotASync()
        {
            try
            {
                //Get the SkImageInfo for this surface
                var info = args.Info;

                //Get the surface from the event
                var surface = args.Surface;

                //Get the SKCanvas from the surface
                var canvas = surface.Canvas;
                int deviceHeight = info.Height;
                int deviceWidth = info.Width;

                // Example at skiascaling 1.4: axisborder is 115, so xmargin = Math.Round(57.5) =
                // 58 with .NET's round-half-to-even.
                xmargin = (int)Math.Round(axisborder / 2.0);

                // Plot height is what remains after the top gap and an axisborder above and below;
                // a 1000 px tall surface gives 1000 - 230 - 95 = 675.
                plotheight = deviceHeight - 2 * axisborder - ytopmargin;

                // Plot width leaves axisborder on the right for the y labels and xmargin on the
                // left; an 800 px wide surface gives 800 - 115 - 58 = 627.
                var plotwidth = deviceWidth - axisborder - xmargin;

                canvas.Clear();

                int yticks = 5;
                // Rounds maxval up to a multiple of 5 and stores it back in the field, so 37
                // becomes 40; a multiple of 5 is left as it is.
                if (maxval % yticks != 0)
                {
                    maxval += yticks - (maxval % yticks);
                }
                // nb_hline is the number of 5-minute bands, for example 40 / 5 = 8; nb_date is the
                // number of x slots.
                int nb_date, nb_hline = maxval / yticks;

                if (plotType == (int)ChartType.Day)
                    nb_date = 24;
                else if (plotType == (int)ChartType.Week)
                    nb_date = 7;
                else
                    nb_date = DateTime.DaysInMonth(plotTimeRef.Year, plotTimeRef.Month);

                // Integer slot width; a 31-day month with a 627 px plot gives (627 - 20) / 31 =
                // 19.
                xtickH = (plotwidth - 20) / nb_date;

                // Pixel height of one 5-minute band; bar heights are measured in these units.
                float yHpx = (float)plotheight / nb_hline;

                // When a band is under 60 px the labels would crowd, so a fixed grid of 40 rows is
                // drawn and every 4th row is labelled. For example, maxval 120 with plotheight 675
                // gives 24 bands of 28.1 px, so it uses 40 rows of 16.9 px labelled 120, 108, …,
                // 0.
                if (yHpx < 60)
                {
                    float yHpx2 = plotheight / 40f;
                    for (int i = 0; i <= 40; i++)

                    {
                        // Each grid line runs from xmargin to the centre of the last x slot.
                        canvas.DrawLine(xmargin, ytopmargin + axisborder + i * yHpx2, xmargin + xtickH / 2 + (nb_date - 1) * xtickH,
                            ytopmargin + axisborder + i * yHpx2, axisLinePaint);
                        if (i % 4 == 0)
                        {
                            // The row's value is maxval - round(i * maxval / 40), computed in
                            // decimal so the fraction is exact before rounding.
                            canvas.DrawText((maxval - (int)Math.Round(i * (decimal)maxval / 40)).ToString(), xmargin + plotwidth + axisborder / 2,
                            ytopmargin + axisborder + i * yHpx2 + textPaint.TextSize / 3, smalltextPaint);
                            canvas.DrawText("min", xmargin + plotwidth + axisborder / 2, ytopmargin + axisborder + i * yHpx2 + textPaint.TextSize - space, unitPaint);
                        }

                    }
                }
                else
                {
                    // Normal case: one grid line per 5-minute band, labelled maxval - 5i from top
                    // to bottom.
                    for (int i = 0; i <= nb_hline; i++)
                    {
                        canvas.DrawLine(xmargin, ytopmargin + axisborder + i * yHpx, xmargin + xtickH / 2 + (nb_date - 1) * xtickH,
                            ytopmargin + axisborder + i * yHpx, axisLinePaint);
                        canvas.DrawText((maxval - i * yticks).ToString(), xmargin + plotwidth + axisborder / 2,
                            ytopmargin + axisborder + i * yHpx + textPaint.TextSize / 3, textPaint);
                        canvas.DrawText("min", xmargin + plotwidth + axisborder / 2, ytopmargin + axisborder + i * yHpx + textPaint.TextSize - space, unitPaint);

                    }
                }

                if (plotType == (int)ChartType.Day)
                    nb_date = 24;
                else if (plotType == (int)ChartType.Week)
                    nb_date = 7;
                else
                    nb_date = DateTime.DaysInMonth(plotTimeRef.Year, plotTimeRef.Month);

                xtickH = (plotwidth - 20) / nb_date;
                // One tick per slot, placed at the slot centre xmargin + xtickH / 2 + i * xtickH;
                // bars use the same formula, so they line up with the ticks.
                for (int i = 0; i < nb_date; i++)
                {
                    if (plotType == (int)ChartType.Day)
                    {
                        // Hourly view: every third hour (0, 3, …, 21) gets a longer tick and a
                        // number, and the other hours get a short tick.
                        if (i % 3 == 0)
                        {
                            canvas.DrawLine(xmargin + xtickH / 2 + i * xtickH, ytopmargin + plotheight + axisborder,
                                xmargin + xtickH / 2 + i * xtickH, ytopmargin + plotheight + axisborder + 20, axisLinePaint);
                            canvas.DrawText(i.ToString(), xmargin + xtickH / 2 + i * xtickH,
                            ytopmargin + plotheight + axisborder + 20 + (textPaint.TextSize * 3 / 4), textPaint);
                        }
                        else
                        {

                            canvas.DrawLine(xmargin + xtickH / 2 + i * xtickH, ytopmargin + plotheight + axisborder,
                                xmargin + xtickH / 2 + i * xtickH, ytopmargin + plotheight + axisborder + space, axisLinePaint);
                        }

                    }
                    else if (plotType == (int)ChartType.Week)
                    {

                        canvas.DrawLine(xmargin + xtickH / 2 + i * xtickH, ytopmargin + plotheight + axisborder,
                                xmargin + xtickH / 2 + i * xtickH, ytopmargin + plotheight + axisborder + 20, axisLinePaint);
                        string daytext;
                        // The week runs Monday to Sunday to match ShowDateRange: slot 0 takes
                        // dayshortname[1] (Monday) and slot 6 wraps to dayshortname[0] (Sunday).
                        if (i < nb_date - 1)
                            daytext = dayshortname[(i + 1)];
                        else
                            daytext = dayshortname[0];

                        if (DependencyService.Get<ILocalize>().GetCurrentCultureInfo().Name.Contains("zh"))
                        {
                            weekPaint.Typeface = chinese;
                        }
                        else
                        {
                            weekPaint.Typeface = normal;
                        }
                        canvas.DrawText(daytext, xmargin + xtickH / 2 + i * xtickH,
                        ytopmargin + plotheight + axisborder + 20 + (int)Math.Round(0.5 * space) + textPaint.TextSize / 2, weekPaint);

                    }
                    else
                    {
                        // Monthly view: day 1 and the days divisible by 10 (10, 20, 30) get a
                        // labelled long tick, and every other day gets a short one.
                        if (i == 0 || (i + 1) % 10 == 0)
                        {
                            canvas.DrawLine(xmargin + xtickH / 2 + i * xtickH, ytopmargin + plotheight + axisborder,
                            xmargin + xtickH / 2 + i * xtickH, ytopmargin + plotheight + axisborder + 20, axisLinePaint);
                            canvas.DrawText((i + 1).ToString(), xmargin + xtickH / 2 + i * xtickH,
                            ytopmargin + plotheight + axisborder + 20 + (textPaint.TextSize * 3 / 4), textPaint);

                        }
                        else
                        {
                            canvas.DrawLine(xmargin + xtickH / 2 + i * xtickH, ytopmargin + plotheight + axisborder,
                            xmargin + xtickH / 2 + i * xtickH, ytopmargin + plotheight + axisborder + space, axisLinePaint);
                        }
                    }
                }
                // previousX starts at -1, which never equals a slot centre, so the first bar is
                // never stacked on anything.
                float previousX = -1, previousY = 0;
                LineList.Clear();

                // Heart marker for sessions rated 5, loaded from the current theme's embedded
                // resources and scaled by skiascaling; it stays null when the resource is not
                // found.
                SKBitmap lovebitmap = SKBitmap.Decode(GetType().GetTypeInfo().Assembly.GetManifestResourceStream("BrimeRel.Images."
                + ThemeManager.CurrentThemeFile() + ".love.png"));
                if (lovebitmap != null)
                {
                    lovebitmap = lovebitmap.Resize(new SKImageInfo((int)Math.Round(lovebitmap.Width * skiascaling), (int)Math.Round(lovebitmap.Height * skiascaling)), SKFilterQuality.Medium);
                }

                // Counts the cares across all categories so that caresbitmaps can hold them in one
                // flat array. A care's flat index is the sum of the counts of the earlier
                // categories plus its own position k.
                int cares_number = 0;
                for (int j = 0; j < App.CategoryList.Count; j++)
                    cares_number += App.CategoryList[j].ListCare.Count;

                SKBitmap[] caresbitmaps = new SKBitmap[cares_number];
                int caresbitmaps_index = 0;

                for (int j = 0; j < App.CategoryList.Count; j++)
                {
                    for (int k = 0; k < App.CategoryList[j].ListCare.Count; k++)
                    {
                        // Each care image is decoded from base64 and resized to a square of 96 *
                        // skiascaling; invalid base64 makes Convert.FromBase64String throw, and
                        // the catch below turns that into a logged, aborted draw.
                        byte[] imageAsBytes = Convert.FromBase64String(App.CategoryList[j].ListCare[k].NumberBase64);
                        caresbitmaps[caresbitmaps_index + k] = SKBitmap.Decode(imageAsBytes);
                        if (caresbitmaps[caresbitmaps_index + k] != null)
                        {
                            caresbitmaps[caresbitmaps_index + k] = caresbitmaps[caresbitmaps_index + k].Resize(new SKImageInfo((int)Math.Round(96 * skiascaling), (int)Math.Round(96 * skiascaling)), SKFilterQuality.Medium);
                        }
                    }
                    caresbitmaps_index += App.CategoryList[j].ListCare.Count;
                }

                for (int i = 0; i < SessionList.Count; i++)
                {
                    float plotX = 0, plotY = 0;
                    // Default bar base is the bottom of the plot, the y of zero minutes.
                    float basePlotY = ytopmargin + axisborder + nb_hline * yHpx;
                    // RunningDate is stored as ticks relative to App.DateRef, so adding
                    // App.DateRef.Ticks gives the absolute date.
                    DateTime curDate = new DateTime(SessionList[i].RunningDate + App.DateRef.Ticks);

                    // Hourly view uses the hour offset from startDate as the slot. The other views
                    // use the day offset and wrap when a week crosses a month end: with startDate
                    // on the 29th of a 31-day month, a session on the 2nd gets 2 + (31 - 29) = 4,
                    // the fifth slot.
                    if (plotType == (int)ChartType.Day)
                    {
                        plotX = (curDate.Hour - startDate.Hour);
                    }
                    else
                    {
                        if (curDate.Day >= startDate.Day)
                        {
                            plotX = (curDate.Day - startDate.Day);
                        }
                        else
                        {
                            plotX = curDate.Day + (DateTime.DaysInMonth(startDate.Year, startDate.Month) - startDate.Day);
                        }
                    }

                    // Turns the slot number into the pixel x of the slot centre.
                    plotX = xmargin + xtickH / 2 + plotX * xtickH;

                    // Bar length is the duration in 5-minute bands times the band height; at yHpx
                    // 84, for example, a 20-minute session gives 4 × 84 = 336 px.
                    plotY = SessionList[i].Duration / 5 * yHpx;

                    // A session that lands in the same slot as the one just drawn is stacked on
                    // it, which depends on sessions of the same slot being next to each other in
                    // SessionList. The new base is lifted above the previous top, by the heart
                    // height plus two spaces if the previous session was rated 5 and by 1.5 spaces
                    // otherwise, and the new top is the previous top minus this bar's length.
                    if (plotX == previousX)
                    {
                        if (i > 0 && SessionList[i - 1].Rating == 5)
                        {
                            basePlotY = previousY - lovebitmap.Height - 2 * space;
                        }
                        else
                        {
                            basePlotY = previousY - (float)(1.5 * space);
                        }
                        plotY = previousY - plotY;
                    }
                    else
                    {
                        plotY = basePlotY - plotY;
                    }

                    // The selected bar is drawn with the glow under a thick rounded stroke. A
                    // guide line runs from its top, or from above its heart, up above the plot
                    // area, and the care image is drawn above that.
                    if (i == selectedLine)
                    {
                        canvas.DrawLine(plotX, basePlotY, plotX, plotY, blurPaint);
                        canvas.DrawLine(plotX, basePlotY, plotX, plotY, plotSelectedLinePaint);
                        if (SessionList[i].Rating == 5 && lovebitmap != null)
                        {
                            canvas.DrawBitmap(lovebitmap, plotX - lovebitmap.Width / 2, plotY - lovebitmap.Height - space, null);
                            // The guide above the heart is drawn only when the bar top is at least
                            // half a space below the top of the plot area.
                            if (plotY >= ytopmargin + axisborder + (float)(0.5 * space))
                            {
                                canvas.DrawLine(plotX, plotY - lovebitmap.Height - 2 * space, plotX, ytopmargin + axisborder - lovebitmap.Height - space, selectedPaint);
                            }
                        }
                        else
                        {
                            canvas.DrawLine(plotX, plotY - space, plotX, ytopmargin + axisborder - lovebitmap.Height - space, selectedPaint);
                        }
                        // Finds this session's care in flat caresbitmaps order. Setting k to the
                        // list count ends the inner loop after a match, the break leaves the outer
                        // loop, and -1 means that no care has this SessionID.
                        bool found = false;
                        caresbitmaps_index = 0;
                        for (int j = 0; j < App.CategoryList.Count; j++)
                        {
                            for (int k = 0; k < App.CategoryList[j].ListCare.Count; k++)
                            {
                                if (SessionList[i].SessionID == App.CategoryList[j].ListCare[k].SessionID)
                                {
                                    caresbitmaps_index += k;
                                    found = true;
                                    k = App.CategoryList[j].ListCare.Count;
                                }
                            }
                            if (found)
                                break;
                            caresbitmaps_index += App.CategoryList[j].ListCare.Count;
                        }
                        if (!found)
                            caresbitmaps_index = -1;
                        // The care image is centred on the bar and placed above the heart-height
                        // band over the plot area, so it sits at the top of the guide line.
                        if (caresbitmaps_index >= 0 && caresbitmaps[caresbitmaps_index] != null && lovebitmap != null)
                        {
                            canvas.DrawBitmap(caresbitmaps[caresbitmaps_index],
                                plotX - caresbitmaps[caresbitmaps_index].Width / 2, ytopmargin + axisborder
                                - lovebitmap.Height - space - caresbitmaps[caresbitmaps_index].Height - space, null);
                        }

                    }
                    else
                    {
                        // An unselected session gets a thin bar, topped with the heart if it was
                        // rated 5.
                        canvas.DrawLine(plotX, basePlotY, plotX, plotY, plotLinePaint);
                        if (SessionList[i].Rating == 5 && lovebitmap != null)
                        {
                            canvas.DrawBitmap(lovebitmap, plotX - lovebitmap.Width / 2, plotY - lovebitmap.Height - space, null);
                        }
                    }

                    // Remembers this bar's slot and top so the next session can detect stacking.
                    previousX = plotX;
                    previousY = plotY;

                    // Records the bar at the same index as its session for OnTouch.
                    LineList.Add(new SessionLine { Xval = plotX, Yval = plotY });
                }
                return Task.FromResult(default(object));
            }
            catch (Exception e)
            {
                try
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "DrawPlotASync : Error : " + e.ToString());
                }
                catch (Exception) { }
                return Task.FromResult(default(object));
            }
        }
        /// <summary>
        /// Reacts only to the Pressed action, and every touch is marked handled so the canvas keeps
        /// receiving touch events. A bar is hit when its x is within min(xtickH, 40) of the touch
        /// and the touch is below its top (y grows downwards). For example, a bar at x 300 with top
        /// 200 and xtickH 19 is hit by a touch at (310, 400). The first match in LineList order
        /// wins.
        /// </summary>
        private void OnTouch(SKTouchEventArgs e)
        {

            double XTouch = -1, YTouch = -1;
            if (e.ActionType != SKTouchAction.Pressed)
            {
                e.Handled = true;
                return;
            }
            XTouch = e.Location.X;
            YTouch = e.Location.Y;

            e.Handled = true;
            // Touches are ignored while a load or navigation holds the lock.
            if (IsNavigating_m)
                return;


            int i = -1;
            for (int j = 0; j < LineList.Count; j++)
            {
                if (Math.Abs(LineList[j].Xval - XTouch) < Math.Min(xtickH, 40) && YTouch > LineList[j].Yval
                    && LineList[j].Yval < ytopmargin + plotheight + axisborder)
                {
                    i = j;
                    break;
                }
            }
            if (i >= 0)
            {
                // GetSessionInfos fills the detail properties and repaints, which draws this bar
                // as selected.
                selectedLine = i;
                GetSessionInfos(selectedLine);
            }
        }

        /// <summary>
        /// A type of 0 selects month and any other value selects week. The data is reloaded only
        /// when the type actually changes; otherwise the lock taken here is released at once. After
        /// a reload, GetHistorical or EndActivityList releases it.
        /// </summary>
        private void OnPlotTypeChanged(int type)
        {
            if (IsNavigating_m)
                return;
            IsNavigating_m = true;
            ResetSelectedSession();

            if (type == 0)
            {
                SelectM = true;
                SelectS = false;
                if (plotType != (int)ChartType.Month)
                {
                    try
                    {
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnPlotTypeChanged : select month");
                    }
                    catch (Exception) { }
                    plotType = (int)ChartType.Month;
                    ShowDateRange();
                    GetHistorical();
                }
                else
                    IsNavigating_m = false;
            }
            else
            {
                SelectM = false;
                SelectS = true;
                if (plotType != (int)ChartType.Week)
                {
                    try
                    {
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnPlotTypeChanged : select week");
                    }
                    catch (Exception) { }

                    plotType = (int)ChartType.Week;
                    ShowDateRange();
                    GetHistorical();
                }
                else
                    IsNavigating_m = false;
            }

        }

        /// <summary>
        /// Moves the period back by one day, week or month, recomputes the range and reloads.
        /// AddMonths clamps the day (31 March minus one month gives the last day of February),
        /// which does not matter because the month range uses only the year and month.
        /// </summary>
        private void OnDateDecrease()
        {
            if (IsNavigating_m)
                return;
            IsNavigating_m = true;
            if (plotType == (int)ChartType.Day)
                plotTimeRef = plotTimeRef.AddDays(-1);
            else if (plotType == (int)ChartType.Week)
            {
                plotTimeRef = plotTimeRef.AddDays(-7);
                try
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnDateDecrease : dec week :" + plotTimeRef.ToShortDateString());
                }
                catch (Exception) { }
            }
            else
            {
                plotTimeRef = plotTimeRef.AddMonths(-1);
                try
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnDateDecrease : dec month :" + plotTimeRef.ToShortDateString());
                }
                catch (Exception) { }
            }
            ShowDateRange();
            GetHistorical();
            // The selected session's details are cleared after the reload is started;
            // GetHistorical has already reset selectedLine.
            ResetSelectedSession();
        }

        /// <summary>
        /// Mirror of OnDateDecrease that moves the period forward by one day, week or month.
        /// </summary>
        private void OnDateIncrease()
        {
            if (IsNavigating_m)
                return;
            IsNavigating_m = true;
            if (plotType == (int)ChartType.Day)
                plotTimeRef = plotTimeRef.AddDays(1);
            else if (plotType == (int)ChartType.Week)
            {
                plotTimeRef = plotTimeRef.AddDays(7);
                try
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnDateIncrease : inc week :" + plotTimeRef.ToShortDateString());
                }
                catch (Exception) { }
            }
            else
            {
                plotTimeRef = plotTimeRef.AddMonths(1);
                try
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnDateIncrease : inc month:" + plotTimeRef.ToShortDateString());
                }
                catch (Exception) { }
            }
            ShowDateRange();
            GetHistorical();
            ResetSelectedSession();
        }
        /// <summary>
        /// The flag is set before the lock check, so it is set even when the tap is ignored while
        /// another navigation is in progress.
        /// </summary>
        private void OnLaunch()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Click a session");
            isCareChosen_m = true;
            if (IsNavigating_m)
                return;
            IsNavigating_m = true;
            // CheckDevice comes from BLEConnectedViewModel; isCareChosen_m tells OnAllReady that
            // the launch came from this page.
            CheckDevice();
        }

        /// <summary>
        /// Sets CurrentPeriod, startDate and endDate from plotType and plotTimeRef. It must run
        /// before GetHistorical, whose data sources filter on these bounds.
        /// </summary>
        private void ShowDateRange()
        {
            if (plotType == (int)ChartType.Day)
            {
                // The "m" format is the culture's month-day pattern; only for fr-FR is its first
                // letter capitalized.
                char[] CurrentPeriodTxt1 = plotTimeRef.ToString("m", DependencyService.Get<ILocalize>().
                    GetCurrentCultureInfo()).ToCharArray();
                if (DependencyService.Get<ILocalize>().GetCurrentCultureInfo().Name == "fr-FR")
                    CurrentPeriodTxt1[0] = Char.ToUpper(CurrentPeriodTxt1[0]);
                CurrentPeriod = new string(CurrentPeriodTxt1);

                startDate = plotTimeRef.Date;
                // A day runs from midnight to 23:59:59.999.
                endDate = plotTimeRef.Date.AddDays(1).AddMilliseconds(-1);
            }
            else if (plotType == (int)ChartType.Week)
            {
                // Weeks run Monday to Sunday, and DayOfWeek counts Sunday as 0. On a Wednesday
                // (3), start = date - 3 + 1 (Monday) and end = date + 6 - 3 + 2 minus 1 ms (the
                // end of Sunday). On a Sunday, start is six days earlier and end is the end of
                // that Sunday.
                if (plotTimeRef.DayOfWeek > 0)
                {
                    endDate = plotTimeRef.Date.AddDays(6 - (int)plotTimeRef.DayOfWeek + 2).AddMilliseconds(-1);
                    startDate = plotTimeRef.Date.AddDays(-(int)plotTimeRef.DayOfWeek + 1);
                }
                else
                {
                    endDate = plotTimeRef.Date.AddDays(1).AddMilliseconds(-1);
                    startDate = plotTimeRef.Date.AddDays(-6);
                }

                // Digits sort below '@', so a month-day pattern that begins with a letter puts the
                // month first ("MMM d"); one that begins with a digit puts the day first ("d
                // MMM").
                if (startDate.ToString("m", DependencyService.Get<ILocalize>().
                    GetCurrentCultureInfo())[0] >= '@')
                {
                    CurrentPeriod = startDate.ToString("MMM d", DependencyService.Get<ILocalize>().
                        GetCurrentCultureInfo()) + " - " + endDate.ToString("MMM d", DependencyService.Get<ILocalize>().
                        GetCurrentCultureInfo());
                }
                else
                {
                    CurrentPeriod = startDate.ToString("d MMM", DependencyService.Get<ILocalize>().
                        GetCurrentCultureInfo()) + " - " + endDate.ToString("d MMM", DependencyService.Get<ILocalize>().
                        GetCurrentCultureInfo());
                }
            }
            else
            {
                // Month view shows the full month name with its first letter always capitalized,
                // and covers the 1st at midnight through the last millisecond of the month.
                char[] CurrentPeriodTxt2 = plotTimeRef.ToString("MMMM", DependencyService.Get<ILocalize>().
                    GetCurrentCultureInfo()).ToCharArray();
                CurrentPeriodTxt2[0] = Char.ToUpper(CurrentPeriodTxt2[0]);
                CurrentPeriod = new string(CurrentPeriodTxt2);
                startDate = plotTimeRef.Date.AddDays(-plotTimeRef.Day + 1);
                endDate = startDate.AddMonths(1).AddMilliseconds(-1);
            }
        }
        /// <summary>
        /// Clears the data and the selection, then loads the current range from one of three
        /// sources chosen by App.isUsureTest and App.isVelbeNix. The test and local paths finish
        /// here synchronously. The server path finishes in EndActivityList, which repaints and
        /// releases the lock.
        /// </summary>
        public void GetHistorical()
        {
            SessionList.Clear();
            selectedLine = -1;
            accessindex = 0;

            // Generates one item per day for the 365 days before today in a six-day pattern. Days
            // with i % 6 of 0 or 4 get nothing, 1 and 3 get one session, 2 gets two, and 5 gets
            // three, one of them rated 5. All of them use cares 0 to 3 of the first category, so
            // that category must hold at least four cares, each with at least one Times entry.
            if (App.isUsureTest)
            {
                maxval = 0;
                for (int i = 0; i < 365; i++)
                {
                    HistoricItem caretime1 = new HistoricItem();
                    HistoricItem caretime2 = new HistoricItem();
                    HistoricItem caretime3 = new HistoricItem();
                    switch (i % 6)
                    {

                        case 0:
                        case 4:
                            caretime1 = null;
                            caretime2 = null;
                            caretime3 = null;
                            break;
                        case 1:
                            caretime1.SessionID = App.CategoryList[0].ListCare[0].SessionID;
                            // i = 0 maps to yesterday because of the extra -1 day, so today never
                            // has generated data.
                            caretime1.RunningDate = DateTime.Now.AddDays(-i - 1).Ticks - App.DateRef.Ticks;
                            caretime1.Duration = App.CategoryList[0].ListCare[0].Times[0].Time;
                            caretime2 = null;
                            caretime3 = null;
                            break;
                        case 2:
                            caretime2.SessionID = App.CategoryList[0].ListCare[1].SessionID;
                            caretime2.RunningDate = DateTime.Now.AddDays(-i - 1).Ticks - App.DateRef.Ticks;
                            caretime2.Duration = App.CategoryList[0].ListCare[1].Times[App.CategoryList[0].ListCare[1].Times.Count - 1].Time;
                            //Caresessions are ordered by time
                            caretime1.SessionID = App.CategoryList[0].ListCare[2].SessionID;
                            caretime1.RunningDate = DateTime.Now.AddDays(-i - 1).Ticks - App.DateRef.Ticks;
                            caretime1.Duration = App.CategoryList[0].ListCare[2].Times[App.CategoryList[0].ListCare[2].Times.Count - 1].Time;
                            caretime3 = null;
                            break;
                        case 3:
                            caretime1.SessionID = App.CategoryList[0].ListCare[3].SessionID;
                            caretime1.RunningDate = DateTime.Now.AddDays(-i - 1).Ticks - App.DateRef.Ticks;
                            caretime1.Duration = App.CategoryList[0].ListCare[3].Times[0].Time;
                            caretime2 = null;
                            caretime3 = null;
                            break;
                        case 5:
                            caretime2.SessionID = App.CategoryList[0].ListCare[1].SessionID;
                            caretime2.RunningDate = DateTime.Now.AddDays(-i - 1).Ticks - App.DateRef.Ticks;
                            caretime2.Duration = App.CategoryList[0].ListCare[1].Times[App.CategoryList[0].ListCare[1].Times.Count - 1].Time;
                            caretime2.Rating = 5;
                            //Caresessions are ordered by time
                            caretime3.SessionID = App.CategoryList[0].ListCare[3].SessionID;
                            caretime3.RunningDate = DateTime.Now.AddDays(-i - 1).Ticks - App.DateRef.Ticks;
                            caretime3.Duration = App.CategoryList[0].ListCare[3].Times[App.CategoryList[0].ListCare[3].Times.Count - 1].Time;
                            caretime1.SessionID = App.CategoryList[0].ListCare[2].SessionID;
                            caretime1.RunningDate = DateTime.Now.AddDays(-i - 1).Ticks - App.DateRef.Ticks;
                            caretime1.Duration = App.CategoryList[0].ListCare[2].Times[App.CategoryList[0].ListCare[2].Times.Count - 1].Time;
                            break;
                    }
                    // Keeps an item only when it falls strictly inside the range and before now;
                    // the checks are strict on both ends.
                    if (caretime1 != null && caretime1.RunningDate > startDate.Ticks - App.DateRef.Ticks && caretime1.RunningDate < endDate.Ticks - App.DateRef.Ticks)
                    {
                        if (caretime1.RunningDate < DateTime.Now.Ticks - App.DateRef.Ticks)
                            SessionList.Add(caretime1);
                    }
                    if (caretime2 != null && caretime2.RunningDate > startDate.Ticks - App.DateRef.Ticks && caretime2.RunningDate < endDate.Ticks - App.DateRef.Ticks)
                    {
                        if (caretime2.RunningDate < DateTime.Now.Ticks - App.DateRef.Ticks)
                            SessionList.Add(caretime2);
                    }
                    if (caretime3 != null && caretime3.RunningDate > startDate.Ticks - App.DateRef.Ticks && caretime3.RunningDate < endDate.Ticks - App.DateRef.Ticks)
                    {
                        if (caretime3.RunningDate < DateTime.Now.Ticks - App.DateRef.Ticks)
                            SessionList.Add(caretime3);
                    }
                }
                // The scale is the sum of the longest times of cares 1, 2 and 3, the total of the
                // three-session days.
                maxval = App.CategoryList[0].ListCare[1].Times[App.CategoryList[0].ListCare[1].Times.Count - 1].Time
                    + App.CategoryList[0].ListCare[2].Times[App.CategoryList[0].ListCare[2].Times.Count - 1].Time
                    + App.CategoryList[0].ListCare[3].Times[App.CategoryList[0].ListCare[3].Times.Count - 1].Time;
                canvasView_m.InvalidateSurface();
                IsNavigating_m = false;

            }
            else if (!App.isVelbeNix)
            {

                // The first callback sends the request; the second shows a retry/cancel dialog.
                CheckNetwork(() =>
                {
                    try
                    {
                        IsWaiting = true;
                        // Requests the current user's activities for the selected device between
                        // startDate and endDate, sorted by date_start ascending, with
                        // EndActivityList as the callback. The stacking in DrawPlotASync depends
                        // on that ascending order.
                        ObviFen.BeldarioServerCom.Callback<ObviFen.ActivitiesListJsonResult>(App.com.ActivitiesList(App.currentUser.ID, App.selectedDevice.Id.Value, startDate, endDate, "date_start", "asc", 0, 0), EndActivityList);
                        // MyTimer is given the server long timeout, EndActivityList, and a
                        // callback that repeats the same request; EndActivityList stops it and
                        // clears App.servertimer when the reply is accepted.
                        App.servertimer = new MyTimer(TimeSpan.FromMilliseconds(App.serverLongTimeout), EndActivityList, () =>
                            {
                                ObviFen.BeldarioServerCom.Callback<ObviFen.ActivitiesListJsonResult>(App.com.ActivitiesList(App.currentUser.ID, App.selectedDevice.Id.Value, startDate, endDate, "date_start", "asc", 0, 0), EndActivityList);
                            });
                        App.servertimer.Start();
                    }
                    catch (Exception)
                    {
                        // If the request cannot be started, the timer is dropped, the waiting
                        // state and lock are cleared, and a network error dialog is shown.
                        if (App.servertimer != null)
                        {
                            App.servertimer.Stop();
                            App.servertimer = null;
                        }
                        IsWaiting = false;
                        IsNavigating_m = false;

                        DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("servernetworkerror"),
                        ServerTraduction.GetValue("ok"), null, null, null, false);
                    }
                }, () =>
                {
                    DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("servernetworkerror"),
                     ServerTraduction.GetValue("retry"), ServerTraduction.GetValue("cancel"),
                     () =>
                     {
                         // Retry schedules a single new GetHistorical call 500 ms later; returning
                         // false stops the Device timer after one run.
                         Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                         {
                             GetHistorical();
                             return false;
                         });
                     },
                    () =>
                    {
                        // Cancel restores the back button image and releases the lock so the user
                        // can leave the page.
                        NavBackImgSrc = BackImgSrc;
                        IsNavigating_m = false;
                    }, false);

                }
                    );
            }
            else
            {
                // Local path: sessions come straight from the local database, and maxval is taken
                // from it only when there are sessions, so an empty period keeps the previous
                // scale.
                SessionList = App.localdb.GetHistoricPeriod(startDate, endDate, App.currentUser.ID);
                if (SessionList != null && SessionList.Count > 0)
                    maxval = App.localdb.GetMaxHistoricPeriod(startDate, endDate, App.currentUser.ID);
                canvasView_m.InvalidateSurface();
                IsNavigating_m = false;
                String plottxt2 = ServerTraduction.GetValue("activityplot") + CurrentPeriod;
                if (SessionList != null && SessionList.Count >= 0)
                    PlotAccess = plottxt2 + "(" + SessionList.Count.ToString() + ")";
                else
                    PlotAccess = plottxt2 + "(0)";
            }
        }

        /// <summary>
        /// Rounds the scaled width and bumps even results to odd so the line stays centred on its
        /// x; at skiascaling 1.4, ScaleStroke(3) gives round(4.2) = 4, which becomes 5. It is
        /// static because field initializers call it.
        /// </summary>
        public static int ScaleStroke(int val)
        {
            int newVal = (int)Math.Round(val * skiascaling);
            //Stroke need to be odd to keep being centered
            if (newVal % 2 == 0)
                newVal++;
            return newVal;
        }

        /// <summary>
        /// Clears the detail properties and hides the launch action; selectedLine is not changed
        /// here.
        /// </summary>
        private void ResetSelectedSession()
        {
            SelectedCare = null;
            SelectedDate = "";
            SelectedDuration = "";
            LaunchAccess = false;
        }
        /// <summary>
        /// On the first appearance it finds the page and its popup and layout views and registers
        /// the permission callbacks: when granted, devices are searched; when refused, the lock,
        /// back image and launch flag are reset. Touch on the chart is enabled only while
        /// accessibility is off; otherwise sessions are picked through OnPlotEnum.
        /// </summary>
        public void OnAppearing(object sender, System.EventArgs e)
        {
            if (firstAppearing_m)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "FirstAppearing");

                mPage = (RealActivityPage)CustomViewExtensions.GetCurrentPage();
                mPopupContentView = ((RealActivityPage)mPage).FindByName<Xamarin.Forms.ContentView>("popupContentView");
                mPopupDialogView = ((RealActivityPage)mPage).FindDialogView("popupContentView");
                mMainAbsoluteLayout = ((RealActivityPage)mPage).FindByName<AbsoluteLayout>("mainAbsoluteLayout");

                SetPermissionAction(() =>
                {
                    SearchDevices();
                },
                () =>
                {
                    IsNavigating_m = false;
                    NavBackImgSrc = BackImgSrc;
                    isCareChosen_m = false;
                },
                                ServerTraduction.GetValue("stop"),
                                ServerTraduction.GetValue("errorlocationhome"),
                                ServerTraduction.GetValue("errorblepermhome"));

            }
            else
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnWakeUp");
            }


            if (!DependencyService.Get<IAccessibility>().IsActivated())
            {
                canvasView_m.EnableTouchEvents = true;
            }
            else
            {
                canvasView_m.EnableTouchEvents = false;
            }

            // CheckPopUp is told whether this is the first appearance before the flag is cleared.
            CheckPopUp(firstAppearing_m);
            firstAppearing_m = false;
        }
        /// <summary>
        /// Runs the launch only after OnLaunch has set isCareChosen_m, and reads
        /// SessionList[selectedLine], so a session must be selected. It finds the care with the
        /// selected session's SessionID, converts it to the current treatment and category, and
        /// copies the session into App.currentActivity. The session's duration must match one of
        /// the care's Times, and CheckCredits gets the index of that match.
        /// </summary>
        public override void OnAllReady()
        {
            if (isCareChosen_m)
            {
                bool found_care = false;
                int index = 0;

                for (int i = 0; i < App.CategoryList.Count; i++)
                {
                    for (int j = 0; j < App.CategoryList[i].ListCare.Count; j++)
                    {
                        if (App.CategoryList[i].ListCare[j].SessionID == SessionList[selectedLine].SessionID)
                        {
                            App.currentCare = BelvivexTreatment.BelvivexCareToBelvivexTreatment(App.CategoryList[i].ListCare[j]);
                            // Setting j to the list count ends the inner loop after the first
                            // matching care; the outer loop stops only if the conversion returned
                            // a treatment.
                            j = App.CategoryList[i].ListCare.Count;
                            App.currentCategory = App.CategoryList[i];
                            if (App.currentCare != null)
                            {
                                found_care = true;
                            }
                        }
                    }
                    if (found_care)
                        break;
                }

                if (found_care)
                {

                    App.currentActivity.Duration = SessionList[selectedLine].Duration;
                    App.currentActivity.SessionID = SessionList[selectedLine].SessionID;
                    App.currentActivity.UserID = SessionList[selectedLine].UserID;

                    // If the duration is not among the care's Times, an error dialog is shown and
                    // its callback navigates to DurationPage.
                    index = App.currentCare.Times.FindIndex(x => x.Time == App.currentActivity.Duration);
                    if (index < 0)
                    {
                        found_care = false;
                        DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("durationnotfordevice"),
                            ServerTraduction.GetValue("ok"), null,
                        () =>
                        {
                            mPage.Navigate(new DurationPage());
                        }, null, false);
                        return;
                    }

                    // CheckCredits receives the duration index and a callback that releases the
                    // lock; when it returns false, the lock is also released here.
                    if (!CheckCredits(index, () =>
                    {
                        IsNavigating_m = false;
                    }))
                    {
                        IsNavigating_m = false;
                        return;
                    }
                }
                else
                {
                    // No matching care: an error dialog whose callback opens the category
                    // carousel, or, if there are no categories, only logs and releases the lock.
                    DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("carenotfordevice"),
                        ServerTraduction.GetValue("ok"), null,
                    () =>
                    {
                        if (App.CategoryList.Count > 0)
                            mPage.Navigate(new CarouselCategoryPage());
                        else
                        {
                            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Cannot Navigate to CaresPage because SessionList is empty");
                            IsNavigating_m = false;
                            return;
                        }
                    }, null, false);
                }
            }
        }

        /// <summary>
        /// Returns true in every case so the system back action is consumed; navigation happens
        /// only when the back image is shown and no navigation is pending.
        /// </summary>
        public bool OnBackButtonPressed()
        {
            if (NavBackImgSrc != null && !IsNavigating_m)
                OnBack();
            return true;
        }
        /// <summary>
        /// Takes the lock so that repeated back presses cannot start a second navigation to the
        /// home page.
        /// </summary>
        protected override void OnBack()
        {
            if (IsNavigating_m)
                return;
            IsNavigating_m = true;
            mPage.Navigate(new RealHomePage());
        }

        /// <summary>
        /// Handles the activity-list reply. The waiting state is cleared first. The reply is
        /// dropped when no timer is pending or the pending request does not name EndActivityList
        /// and this instance's ToString(); otherwise the timer is stopped before the data is used.
        /// </summary>
        private void EndActivityList(ActivitiesListJsonResult result)
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EndActivityList");
            IsWaiting = false;
            NavBackImgSrc = BackImgSrc;

            if (App.servertimer == null)
                return;
            if (!(App.servertimer.GetRequest().Contains("EndActivityList") && App.servertimer.GetRequest().Contains(this.ToString())))
                return;

            App.servertimer?.Stop();
            App.servertimer = null;

            // The scale starts again at 60 minutes for every accepted reply.
            maxval = 60;
            if (result.Ok)
            {
                if (SessionList != null)
                    SessionList.Clear();
                else
                    SessionList = new List<HistoricItem>();

                int day_duration = 0;
                DateTime day_date = DateTime.Now;

                if (result.Activities != null && result.Activities.Count > 0)
                {
                    foreach (Activity activity in result.Activities)
                    {
                        // Activities without a care id are skipped. RunningDate is the start day's
                        // midnight relative to App.DateRef, RunningTime is the time of day in
                        // ticks, and Rating is 0 unless the server gives one.
                        if (activity.Care.Id.HasValue)
                        {
                            HistoricItem caretime = new HistoricItem
                            {
                                UserID = App.currentUser.ID,
                                SessionID = activity.Care.Id.Value,
                                RunningDate = (activity.DateStart).Date.Ticks - App.DateRef.Ticks,
                                RunningTime = (activity.DateStart).Ticks - (activity.DateStart).Date.Ticks,
                                Duration = activity.Duration,
                                Rating = 0
                            };
                            if (activity.Rating.HasValue)
                            {
                                caretime.Rating = activity.Rating.Value;
                            }
                            SessionList.Add(caretime);

                            // Totals the minutes of consecutive activities that share a start
                            // date, and maxval rises to any such running total above it; for
                            // example 40 and 35 minutes on one day give 75, so maxval becomes 75.
                            if (activity.DateStart.Date != day_date)
                            {
                                day_date = activity.DateStart.Date;
                                day_duration = activity.Duration;
                            }
                            else
                            {
                                day_duration += activity.Duration;
                                if (day_duration > maxval)
                                    maxval = day_duration;
                            }
                        }
                    }
                }
            }
            else
            {
                // On failure the list stays as GetHistorical cleared it, and the server message is
                // shown only when App.localdbOk is false.
                if (!App.localdbOk)
                {
                    IsNavigating_m = false;
                    DisplayDialog(ServerTraduction.GetValue("servererror"),
                        result.Msg, ServerTraduction.GetValue("ok"), null, null, null, false);
                }
            }

            // Repaints, releases the lock and updates the chart's accessible description with the
            // session count.
            canvasView_m.InvalidateSurface();
            IsNavigating_m = false;

            String plottxt = ServerTraduction.GetValue("activityplot") + CurrentPeriod;
            if (SessionList != null && SessionList.Count >= 0)
                PlotAccess = plottxt + "(" + SessionList.Count.ToString() + ")";
            else
                PlotAccess = plottxt + "(0)";
        }

        /// <summary>
        /// Accessibility alternative to touch: each call selects the next session backwards from
        /// the last one and announces it, then starts again at the last session after reaching
        /// index 0. With three sessions, the calls select 2, 1, 0, 2, …
        /// </summary>
        protected void OnPlotEnum()
        {
            if (DependencyService.Get<IAccessibility>().IsActivated())
            {
                if (SessionList == null || SessionList.Count == 0)
                {
                    DependencyService.Get<IAccessibility>().AnnounceAccessibility(ServerTraduction.GetValue("noplot"));
                    return;
                }

                selectedLine = SessionList.Count - 1 - accessindex;
                GetSessionInfos(selectedLine);

                if (selectedLine == 0)
                    accessindex = 0;
                else
                    accessindex++;
            }
        }
        /// <summary>
        /// Fills the detail properties for SessionList[index] and announces them. The care is
        /// matched by SessionID for its image and name; if none matches, SelectedCare is left as it
        /// was and the name is empty. It ends by enabling launch and repainting so the bar is drawn
        /// as selected.
        /// </summary>
        protected void GetSessionInfos(int index)
        {
            String caretxt = "";
            DateTime theDate = new DateTime(SessionList[index].RunningDate + App.DateRef.Ticks);
            // The long date uses the current thread culture; only for fr-FR is its first letter
            // capitalized.
            char[] SelectedDateT = theDate.ToLongDateString().ToCharArray();
            if (DependencyService.Get<ILocalize>().GetCurrentCultureInfo().Name == "fr-FR")
                SelectedDateT[0] = char.ToUpper(SelectedDateT[0]);
            SelectedDate = new string(SelectedDateT) + " :";

            bool found_care = false;
            for (int i = 0; i < App.CategoryList.Count; i++)
            {
                for (int j = 0; j < App.CategoryList[i].ListCare.Count; j++)
                {
                    if (App.CategoryList[i].ListCare[j].SessionID == SessionList[index].SessionID)
                    {

                        byte[] imageAsBytes2 = Convert.FromBase64String(App.CategoryList[i].ListCare[j].NumberBase64);
                        // The decoded bytes are captured, and the stream factory creates a new
                        // MemoryStream each time the image is loaded.
                        SelectedCare = ImageSource.FromStream(() => new System.IO.MemoryStream(imageAsBytes2));
                        caretxt = App.CategoryList[i].ListCare[j].Name;
                        found_care = true;
                        break;
                    }
                }
                if (found_care)
                    break;
            }
            SelectedDuration = ServerTraduction.GetValue("duration") + ": " + SessionList[index].Duration.ToString() + " min";
            SelectedActivityAccess = SelectedDate + caretxt + SelectedDuration;
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnTouch : " + new string(SelectedDateT) + ";" +
                SessionList[index].SessionID.ToString() + ";" + SessionList[index].Duration.ToString());
            DependencyService.Get<IAccessibility>().AnnounceAccessibility(SelectedActivityAccess);

            LaunchAccess = true;
            canvasView_m.InvalidateSurface();
        }
        /// <summary>
        /// Launch is offered only when page accessibility is on and a session's details are shown.
        /// </summary>
        protected override void OnPageAccessibilityChanged()
        {
            if (PageAccessibility && SelectedCare != null)
                LaunchAccess = true;
            else
                LaunchAccess = false;
        }

        /// <summary>
        /// Shows the launch action; GetSessionInfos sets it, and ResetSelectedSession and
        /// OnPageAccessibilityChanged clear it.
        /// </summary>
        private bool launchaccess_m;
        public bool LaunchAccess
        {
            get
            {
                return launchaccess_m;
            }
            set
            {
                if (value != launchaccess_m)
                {
                    launchaccess_m = value;
                    OnPropertyChanged("LaunchAccess");
                }
            }
        }

        /// <summary>
        /// Pixel position of one drawn bar: Xval is the slot centre and Yval is the bar top, which
        /// is the smaller y since y grows downwards.
        /// </summary>
        public class SessionLine
        {
            public float Xval { get; set; }
            public float Yval { get; set; }
        }
    }
}
