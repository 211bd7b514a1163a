/*
 * Holds named colors and builds frozen WPF brushes and one-pixel pens from them for drawing
 * chrome, with three preset palettes. Each preset getter creates an instance and fills it through
 * AddColor, which stores each color and also a frozen SolidColorBrush under the same key with
 * "Color" replaced by "Brush". On first read, the instance properties look up those keys through
 * FindColor and FindBrush, build gradients or pens, freeze them and cache them in fields. Most of
 * these caches use double-checked locking on one static lock, but Background, Foreground and
 * BorderBrush use no lock. Caches are never cleared, so every AddColor call has to happen before
 * the first property read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;

namespace PrilaNex.net.Utils
{
    /// <summary>
    /// This class stores the chrome colors for the progress bar element.  This class is used because we can't
    /// trust the current application's resource file to match our expectations for the named values we need.
    /// </summary>
    public class ChromeColors : INotifyPropertyChanged
    {
        #region Constructors



        #endregion

        #region Data

        /// <summary>
        /// Named colors filled by AddColor and read by FindColor. Keys are case-sensitive strings
        /// such as "BackgroundColor0", and each key may appear only once.
        /// </summary>
        private Dictionary<String, Color> colorResources = new Dictionary<String, Color>();
        /// <summary>
        /// Frozen solid brushes made by AddColor from each color, keyed by the color key with
        /// "Color" replaced by "Brush". For example, "BorderColor" is stored here as "BorderBrush".
        /// </summary>
        private Dictionary<String, Brush> brushResources = new Dictionary<String, Brush>();

        public Pen _commonBorderPen;
        /// <summary>
        /// Per-instance caches for the properties below. Null means "not built yet". Once a getter
        /// assigns one of these fields, it is never replaced, so later changes to the dictionaries
        /// would not reach it.
        /// </summary>
        Pen _commonDefaultedInnerBorderPen;
        SolidColorBrush _commonDisabledBackgroundOverlay;
        Pen _commonDisabledBorderOverlay;
        LinearGradientBrush _commonHoverBackgroundOverlay;
        Pen _commonHoverBorderOverlay;
        Pen _commonInnerBorderPen;
        LinearGradientBrush _commonPressedBackgroundOverlay;
        Pen _commonPressedBorderOverlay;
        LinearGradientBrush _commonPressedLeftDropShadowBrush;
        LinearGradientBrush _commonPressedTopDropShadowBrush;
        Brush _background;
        Brush _Foreground;
        Brush _BorderBrush;

        /// <summary>
        /// Cached preset palettes, each created and filled the first time its static property is
        /// read and then returned on every later read.
        /// </summary>
        private static ChromeColors _DarkBlue;
        private static ChromeColors _Default;
        private static ChromeColors _Faded;

        /// <summary>
        /// Single lock shared by every instance and every preset, so building a pen for one palette
        /// briefly blocks building for all the others.
        /// </summary>
        public static object _resourceAccess = new Object();

        #endregion

        #region Public Properties



        /// <summary>
        /// A one-pixel pen whose brush comes from "DefaultedInnerBorderPenColor" passed through
        /// PrilaNex.ChangeAlpha with 249, built once and then shared.
        /// </summary>
        public Pen CommonDefaultedInnerBorderPen
        {
            get
            {
                // The first null test lets reads after the first build skip the lock entirely.
                if (_commonDefaultedInnerBorderPen == null)
                {
                    lock (_resourceAccess)
                    {
                        // Checked again inside the lock because another thread may have built and
                        // stored the pen while this one was waiting.
                        if (_commonDefaultedInnerBorderPen == null)
                        {
                            // This local shadows the field on purpose. The pen is completed and
                            // frozen before it is stored in the field, so a thread that passes the
                            // unlocked check never sees a half-built pen.
                            Pen _commonDefaultedInnerBorderPen = new Pen();
                            _commonDefaultedInnerBorderPen.Thickness = 1.0;
                            // If the key is missing, FindColor returns the default Color rather
                            // than throwing, and that value is what reaches ChangeAlpha.
                            _commonDefaultedInnerBorderPen.Brush = new SolidColorBrush(PrilaNex.ChangeAlpha(FindColor("DefaultedInnerBorderPenColor"), 249));
                            // Freezing makes the pen and its brush read-only, which lets WPF share
                            // them across threads and across every element that uses this palette.
                            _commonDefaultedInnerBorderPen.Freeze();
                            this._commonDefaultedInnerBorderPen = _commonDefaultedInnerBorderPen;
                        }
                    }
                }

                return _commonDefaultedInnerBorderPen;
            }
        }

        /// <summary>
        /// Taken straight from the brush table. The cast holds because AddColor only stores
        /// SolidColorBrush objects. If the key is absent, the result is null, so the field stays
        /// null and the lookup runs again on the next read.
        /// </summary>
        public SolidColorBrush CommonDisabledBackgroundOverlay
        {
            get
            {
                if (_commonDisabledBackgroundOverlay == null)
                {
                    lock (_resourceAccess)
                    {
                        if (_commonDisabledBackgroundOverlay == null)
                        {
                            _commonDisabledBackgroundOverlay = (SolidColorBrush)FindBrush("DisabledBackgroundOverlayBrush");
                        }
                    }
                }

                return _commonDisabledBackgroundOverlay;
            }
        }

        /// <summary>
        /// A one-pixel pen over the stored "DisabledBorderOverlayBrush", built and published in the
        /// same order as the other locked getters.
        /// </summary>
        public Pen CommonDisabledBorderOverlay
        {
            get
            {
                if (_commonDisabledBorderOverlay == null)
                {
                    lock (_resourceAccess)
                    {
                        if (_commonDisabledBorderOverlay == null)
                        {
                            Pen _commonDisabledBorderOverlay = new Pen();
                            _commonDisabledBorderOverlay.Thickness = 1.0;
                            _commonDisabledBorderOverlay.Brush = FindBrush("DisabledBorderOverlayBrush");
                            _commonDisabledBorderOverlay.Freeze();
                            this._commonDisabledBorderOverlay = _commonDisabledBorderOverlay;
                        }
                    }
                }

                return _commonDisabledBorderOverlay;
            }
        }

        /// <summary>
        /// A vertical gradient from top (0,0) to bottom (0,1) with four stops.
        /// </summary>
        public LinearGradientBrush CommonHoverBackgroundOverlay
        {
            get
            {
                if (_commonHoverBackgroundOverlay == null)
                {
                    lock (_resourceAccess)
                    {
                        if (_commonHoverBackgroundOverlay == null)
                        {
                            LinearGradientBrush _commonHoverBackgroundOverlay = new LinearGradientBrush();
                            _commonHoverBackgroundOverlay.StartPoint = new Point(0d, 0.0);
                            _commonHoverBackgroundOverlay.EndPoint = new Point(0d, 1.0);

                            _commonHoverBackgroundOverlay.GradientStops.Add(new GradientStop(FindColor("HoverBackgroundOverlayColor0"), 0.0));
                            // The two stops at offset 0.5 give a hard edge instead of a blend. The
                            // top half runs from Color0 to h1, and the bottom half starts abruptly
                            // at h2 and fades to Color1.
                            _commonHoverBackgroundOverlay.GradientStops.Add(new GradientStop(FindColor("HoverBackgroundOverlayColorh1"), 0.5));
                            _commonHoverBackgroundOverlay.GradientStops.Add(new GradientStop(FindColor("HoverBackgroundOverlayColorh2"), 0.5));
                            _commonHoverBackgroundOverlay.GradientStops.Add(new GradientStop(FindColor("HoverBackgroundOverlayColor1"), 1.0));
                            _commonHoverBackgroundOverlay.Freeze();
                            this._commonHoverBackgroundOverlay = _commonHoverBackgroundOverlay;
                        }
                    }
                }

                return _commonHoverBackgroundOverlay;
            }
        }

        /// <summary>
        /// A one-pixel pen over the stored "HoverBorderOverlayBrush". A missing key leaves the
        /// pen's brush null.
        /// </summary>
        public Pen CommonHoverBorderOverlay
        {
            get
            {
                if (_commonHoverBorderOverlay == null)
                {
                    lock (_resourceAccess)
                    {
                        if (_commonHoverBorderOverlay == null)
                        {
                            Pen _commonHoverBorderOverlay = new Pen();
                            _commonHoverBorderOverlay.Thickness = 1.0;
                            _commonHoverBorderOverlay.Brush = FindBrush("HoverBorderOverlayBrush");
                            _commonHoverBorderOverlay.Freeze();
                            this._commonHoverBorderOverlay = _commonHoverBorderOverlay;
                        }
                    }
                }

                return _commonHoverBorderOverlay;
            }
        }

        /// <summary>
        /// A one-pixel pen whose brush is a vertical two-stop gradient from "InnerBorderPenColor0"
        /// at the top to "InnerBorderPenColor1" at the bottom.
        /// </summary>
        public Pen CommonInnerBorderPen
        {
            get
            {
                if (_commonInnerBorderPen == null)
                {
                    lock (_resourceAccess)
                    {
                        if (_commonInnerBorderPen == null)
                        {
                            Pen _commonInnerBorderPen = new Pen();
                            _commonInnerBorderPen.Thickness = 1.0;
                            // The gradient is not stored on its own. Freezing the pen at 191 also
                            // freezes this brush, because WPF freezes a Freezable's sub-objects
                            // with it.
                            LinearGradientBrush _commonInnerBorderLinearGradientBrush = new LinearGradientBrush();
                            _commonInnerBorderLinearGradientBrush.StartPoint = new Point(0d, 0.0);
                            _commonInnerBorderLinearGradientBrush.EndPoint = new Point(0d, 1.0);

                            _commonInnerBorderLinearGradientBrush.GradientStops.Add(new GradientStop(FindColor("InnerBorderPenColor0"), 0.0));
                            _commonInnerBorderLinearGradientBrush.GradientStops.Add(new GradientStop(FindColor("InnerBorderPenColor1"), 1.0));
                            _commonInnerBorderPen.Brush = _commonInnerBorderLinearGradientBrush;
                            _commonInnerBorderPen.Freeze();
                            this._commonInnerBorderPen = _commonInnerBorderPen;
                        }
                    }
                }

                return _commonInnerBorderPen;
            }
        }

        /// <summary>
        /// A vertical gradient with no stop at offset 0.0. WPF fills the area before the first stop
        /// with that stop's color, so the top half is flat "h1", with a hard switch to "h2" at the
        /// middle that then fades to Color1.
        /// </summary>
        public LinearGradientBrush CommonPressedBackgroundOverlay
        {
            get
            {
                if (_commonPressedBackgroundOverlay == null)
                {
                    lock (_resourceAccess)
                    {
                        if (_commonPressedBackgroundOverlay == null)
                        {
                            LinearGradientBrush _commonPressedBackgroundOverlay = new LinearGradientBrush();
                            _commonPressedBackgroundOverlay.StartPoint = new Point(0d, 0.0);
                            _commonPressedBackgroundOverlay.EndPoint = new Point(0d, 1.0);

                            _commonPressedBackgroundOverlay.GradientStops.Add(new GradientStop(FindColor("PressedBackgroundOverlayColorh1"), 0.5));
                            _commonPressedBackgroundOverlay.GradientStops.Add(new GradientStop(FindColor("PressedBackgroundOverlayColorh2"), 0.5));
                            _commonPressedBackgroundOverlay.GradientStops.Add(new GradientStop(FindColor("PressedBackgroundOverlayColor1"), 1.0));
                            _commonPressedBackgroundOverlay.Freeze();
                            this._commonPressedBackgroundOverlay = _commonPressedBackgroundOverlay;
                        }
                    }
                }

                return _commonPressedBackgroundOverlay;
            }
        }

        /// <summary>
        /// A one-pixel pen over the stored "PressedBorderOverlayBrush", with the same lazy, locked
        /// construction as the other pens.
        /// </summary>
        public Pen CommonPressedBorderOverlay
        {
            get
            {
                if (_commonPressedBorderOverlay == null)
                {
                    lock (_resourceAccess)
                    {
                        if (_commonPressedBorderOverlay == null)
                        {
                            Pen _commonPressedBorderOverlay = new Pen();
                            _commonPressedBorderOverlay.Thickness = 1.0;
                            _commonPressedBorderOverlay.Brush = FindBrush("PressedBorderOverlayBrush");
                            _commonPressedBorderOverlay.Freeze();
                            this._commonPressedBorderOverlay = _commonPressedBorderOverlay;
                        }
                    }
                }

                return _commonPressedBorderOverlay;
            }
        }

        /// <summary>
        /// A horizontal gradient from the left edge (0,0) to the right edge (1,0), so the shadow
        /// changes across the width rather than down the height.
        /// </summary>
        public LinearGradientBrush CommonPressedLeftDropShadowBrush
        {
            get
            {
                if (_commonPressedLeftDropShadowBrush == null)
                {
                    lock (_resourceAccess)
                    {
                        if (_commonPressedLeftDropShadowBrush == null)
                        {
                            LinearGradientBrush _commonPressedLeftDropShadowBrush = new LinearGradientBrush();
                            _commonPressedLeftDropShadowBrush.StartPoint = new Point(0d, 0.0);
                            _commonPressedLeftDropShadowBrush.EndPoint = new Point(1.0, 0.0);

                            // Both stops use "DropShadowColor". It is passed to
                            // PrilaNex.ChangeAlpha with 128 at offset 0 and with 0 at offset 1, so
                            // the two ends differ only in the alpha handed to that call.
                            _commonPressedLeftDropShadowBrush.GradientStops.Add(new GradientStop(PrilaNex.ChangeAlpha(FindColor("DropShadowColor"), 128), 0.0));
                            _commonPressedLeftDropShadowBrush.GradientStops.Add(new GradientStop(PrilaNex.ChangeAlpha(FindColor("DropShadowColor"), 0), 1.0));
                            _commonPressedLeftDropShadowBrush.Freeze();
                            this._commonPressedLeftDropShadowBrush = _commonPressedLeftDropShadowBrush;
                        }
                    }
                }

                return _commonPressedLeftDropShadowBrush;
            }
        }

        /// <summary>
        /// The vertical counterpart of the left drop shadow: the same two DropShadowColor stops,
        /// but running from top (0,0) to bottom (0,1).
        /// </summary>
        public LinearGradientBrush CommonPressedTopDropShadowBrush
        {
            get
            {
                if (_commonPressedTopDropShadowBrush == null)
                {
                    lock (_resourceAccess)
                    {
                        if (_commonPressedTopDropShadowBrush == null)
                        {
                            LinearGradientBrush _commonPressedTopDropShadowBrush = new LinearGradientBrush();
                            _commonPressedTopDropShadowBrush.StartPoint = new Point(0d, 0.0);
                            _commonPressedTopDropShadowBrush.EndPoint = new Point(0d, 1.0);

                            _commonPressedTopDropShadowBrush.GradientStops.Add(new GradientStop(PrilaNex.ChangeAlpha(FindColor("DropShadowColor"), 128), 0.0));
                            _commonPressedTopDropShadowBrush.GradientStops.Add(new GradientStop(PrilaNex.ChangeAlpha(FindColor("DropShadowColor"), 0), 1.0));
                            _commonPressedTopDropShadowBrush.Freeze();
                            this._commonPressedTopDropShadowBrush = _commonPressedTopDropShadowBrush;
                        }
                    }
                }

                return _commonPressedTopDropShadowBrush;
            }
        }



        /// <summary>
        /// Builds without the lock. Two threads reading it for the first time at once may each
        /// build a brush. Each one is complete and frozen before it is stored, and the later
        /// assignment is the one kept.
        /// </summary>
        public Brush Background
        {
            get
            {
                if (_background == null)
                {
                    // This local shadows the field so the brush is finished and frozen before the
                    // cache at 320 is set.
                    LinearGradientBrush _background = new LinearGradientBrush();
                    _background.StartPoint = new Point(0d, 0.0);
                    _background.EndPoint = new Point(0d, 1.0);

                    _background.GradientStops.Add(new GradientStop(FindColor("BackgroundColor0"), 0.0));
                    // The h1 and h2 stops share offset 0.5, giving the same hard middle edge as
                    // the hover overlay: a light upper half over a separate lower half.
                    _background.GradientStops.Add(new GradientStop(FindColor("BackgroundColorh1"), 0.5));
                    _background.GradientStops.Add(new GradientStop(FindColor("BackgroundColorh2"), 0.5));
                    _background.GradientStops.Add(new GradientStop(FindColor("BackgroundColor1"), 1.0));
                    _background.Freeze();
                    this._background = _background;
                }

                return _background;
            }
        }

        /// <summary>
        /// Reads "ForegroundBrush", which AddColor created from "ForegroundColor". If that key is
        /// absent, null is returned and the lookup repeats on each read.
        /// </summary>
        public Brush Foreground
        {
            get
            {
                if (_Foreground == null)
                {
                    _Foreground = FindBrush("ForegroundBrush");
                }

                return _Foreground;
            }
        }

        /// <summary>
        /// Reads "BorderBrush", which AddColor derives from "BorderColor". It is returned as
        /// stored, without wrapping it in a pen.
        /// </summary>
        public Brush BorderBrush
        {
            get
            {
                if (_BorderBrush == null)
                {
                    _BorderBrush = FindBrush("BorderBrush");
                }

                return _BorderBrush;
            }
        }

        /// <summary>
        /// The dark palette. It is filled on first access without the lock, and only through
        /// AddColor, because this class has no other way to add colors.
        /// </summary>
        public static ChromeColors DarkBlue
        {
            get
            {
                if (_DarkBlue == null)
                {
                    // This is made up of values taken from the RoyaleChromeColors.cs as well as the
                    // default values put into the original colors.
                    ChromeColors colors = new ChromeColors();
                    // Each preset adds the same 22 keys, which are the ones the properties above
                    // look up. A repeated key here would make Dictionary.Add throw and leave the
                    // preset unset.
                    colors.AddColor("WhiteColor", (Color)ColorConverter.ConvertFromString("#FF000000"));
                    colors.AddColor("ForegroundColor", (Color)ColorConverter.ConvertFromString("#FFFFFFFF"));
                    colors.AddColor("DefaultedInnerBorderPenColor", (Color)ColorConverter.ConvertFromString("#FF005296"));
                    colors.AddColor("DisabledBackgroundOverlayColor", (Color)ColorConverter.ConvertFromString("#FF4C6982"));
                    colors.AddColor("HoverBackgroundOverlayColor0", (Color)ColorConverter.ConvertFromString("#FFA5CFFA"));
                    colors.AddColor("HoverBackgroundOverlayColorh1", (Color)ColorConverter.ConvertFromString("#FF466B99"));
                    colors.AddColor("HoverBackgroundOverlayColorh2", (Color)ColorConverter.ConvertFromString("#FF2B5C85"));
                    colors.AddColor("HoverBackgroundOverlayColor1", (Color)ColorConverter.ConvertFromString("#FF324870"));
                    colors.AddColor("HoverBorderOverlayColor", (Color)ColorConverter.ConvertFromString("#FF3C7FB1"));
                    colors.AddColor("PressedBackgroundOverlayColorh1", (Color)ColorConverter.ConvertFromString("#FF466B99"));
                    colors.AddColor("PressedBackgroundOverlayColorh2", (Color)ColorConverter.ConvertFromString("#FF2B5C85"));
                    colors.AddColor("PressedBackgroundOverlayColor1", (Color)ColorConverter.ConvertFromString("#FF324870"));
                    colors.AddColor("DisabledBorderOverlayColor", (Color)ColorConverter.ConvertFromString("#FF5A5F63"));
                    colors.AddColor("PressedBorderOverlayColor", (Color)ColorConverter.ConvertFromString("#FF9FCEF2"));
                    colors.AddColor("DropShadowColor", (Color)ColorConverter.ConvertFromString("#FF333333"));
                    colors.AddColor("BackgroundColor0", (Color)ColorConverter.ConvertFromString("#FF6CA6EB"));
                    colors.AddColor("BackgroundColorh1", (Color)ColorConverter.ConvertFromString("#FF366092"));
                    colors.AddColor("BackgroundColorh2", (Color)ColorConverter.ConvertFromString("#FF225387"));
                    colors.AddColor("BackgroundColor1", (Color)ColorConverter.ConvertFromString("#FF103F78"));
                    colors.AddColor("BorderColor", (Color)ColorConverter.ConvertFromString("#FF2E2E2E"));
                    colors.AddColor("InnerBorderPenColor0", (Color)ColorConverter.ConvertFromString("#FA191919"));
                    colors.AddColor("InnerBorderPenColor1", (Color)ColorConverter.ConvertFromString("#85191919"));

                    // The static field is set only after all colors are added, so later reads get
                    // a fully filled palette.
                    _DarkBlue = colors;
                }

                return _DarkBlue;
            }
        }

        /// <summary>
        /// The default provider of chrome colors.  This data structure is initialized with the values taken from
        /// the original Vista chrome code.
        /// </summary>
        public static ChromeColors Default
        {
            get
            {
                // Built the same way as DarkBlue. Properties read from this shared instance are
                // cached once and reused by every caller of Default.
                if (_Default == null)
                {
                    // This is made up of values taken from the RoyaleChromeColors.cs as well as the
                    // default values put into the original colors.
                    ChromeColors colors = new ChromeColors();
                    colors.AddColor("WhiteColor", Colors.White);
                    colors.AddColor("ForegroundColor", (Color)ColorConverter.ConvertFromString("#FF000000"));
                    colors.AddColor("DefaultedInnerBorderPenColor", (Color)ColorConverter.ConvertFromString("#FF00CCFF"));
                    colors.AddColor("DisabledBackgroundOverlayColor", (Color)ColorConverter.ConvertFromString("#FFF4F4F4"));
                    colors.AddColor("HoverBackgroundOverlayColor0", (Color)ColorConverter.ConvertFromString("#FFEAF6FD"));
                    colors.AddColor("HoverBackgroundOverlayColorh1", (Color)ColorConverter.ConvertFromString("#FFD9F0FC"));
                    colors.AddColor("HoverBackgroundOverlayColorh2", (Color)ColorConverter.ConvertFromString("#FFBEE6FD"));
                    colors.AddColor("HoverBackgroundOverlayColor1", (Color)ColorConverter.ConvertFromString("#FFA7D9F5"));
                    colors.AddColor("HoverBorderOverlayColor", (Color)ColorConverter.ConvertFromString("#FF3C7FB1"));
                    colors.AddColor("PressedBackgroundOverlayColorh1", (Color)ColorConverter.ConvertFromString("#FFC2E4F6"));
                    colors.AddColor("PressedBackgroundOverlayColorh2", (Color)ColorConverter.ConvertFromString("#FFABDAF3"));
                    colors.AddColor("PressedBackgroundOverlayColor1", (Color)ColorConverter.ConvertFromString("#FF90CBEB"));
                    colors.AddColor("DisabledBorderOverlayColor", (Color)ColorConverter.ConvertFromString("#FFADB2B5"));
                    colors.AddColor("PressedBorderOverlayColor", (Color)ColorConverter.ConvertFromString("#FF2C628B"));
                    colors.AddColor("DropShadowColor", (Color)ColorConverter.ConvertFromString("#FF333333"));
                    // Default and Faded use identical values except for the four BackgroundColor
                    // entries and BorderColor, so the two presets differ only in fill and outline.
                    colors.AddColor("BackgroundColor0", (Color)ColorConverter.ConvertFromString("#FFF3F3F3"));
                    colors.AddColor("BackgroundColorh1", (Color)ColorConverter.ConvertFromString("#FFEBEBEB"));
                    colors.AddColor("BackgroundColorh2", (Color)ColorConverter.ConvertFromString("#FFDDDDDD"));
                    colors.AddColor("BackgroundColor1", (Color)ColorConverter.ConvertFromString("#FFCDCDCD"));
                    colors.AddColor("BorderColor", (Color)ColorConverter.ConvertFromString("#FF707070"));
                    colors.AddColor("InnerBorderPenColor0", (Color)ColorConverter.ConvertFromString("#FAFFFFFF"));
                    colors.AddColor("InnerBorderPenColor1", (Color)ColorConverter.ConvertFromString("#85FFFFFF"));

                    _Default = colors;
                }

                return _Default;
            }
        }

        /// <summary>
        /// The lighter palette, created lazily like the other presets and kept as a separate
        /// instance with its own property caches.
        /// </summary>
        public static ChromeColors Faded
        {
            get
            {
                if (_Faded == null)
                {
                    // This is made up of values taken from the RoyaleChromeColors.cs as well as the
                    // default values put into the original colors.
                    ChromeColors colors = new ChromeColors();
                    colors.AddColor("WhiteColor", (Color)ColorConverter.ConvertFromString("#FFFFFFFF"));
                    colors.AddColor("ForegroundColor", (Color)ColorConverter.ConvertFromString("#FF000000"));
                    colors.AddColor("DefaultedInnerBorderPenColor", (Color)ColorConverter.ConvertFromString("#FF00CCFF"));
                    colors.AddColor("DisabledBackgroundOverlayColor", (Color)ColorConverter.ConvertFromString("#FFF4F4F4"));
                    colors.AddColor("HoverBackgroundOverlayColor0", (Color)ColorConverter.ConvertFromString("#FFEAF6FD"));
                    colors.AddColor("HoverBackgroundOverlayColorh1", (Color)ColorConverter.ConvertFromString("#FFD9F0FC"));
                    colors.AddColor("HoverBackgroundOverlayColorh2", (Color)ColorConverter.ConvertFromString("#FFBEE6FD"));
                    colors.AddColor("HoverBackgroundOverlayColor1", (Color)ColorConverter.ConvertFromString("#FFA7D9F5"));
                    colors.AddColor("HoverBorderOverlayColor", (Color)ColorConverter.ConvertFromString("#FF3C7FB1"));
                    colors.AddColor("PressedBackgroundOverlayColorh1", (Color)ColorConverter.ConvertFromString("#FFC2E4F6"));
                    colors.AddColor("PressedBackgroundOverlayColorh2", (Color)ColorConverter.ConvertFromString("#FFABDAF3"));
                    colors.AddColor("PressedBackgroundOverlayColor1", (Color)ColorConverter.ConvertFromString("#FF90CBEB"));
                    colors.AddColor("DisabledBorderOverlayColor", (Color)ColorConverter.ConvertFromString("#FFADB2B5"));
                    colors.AddColor("PressedBorderOverlayColor", (Color)ColorConverter.ConvertFromString("#FF2C628B"));
                    colors.AddColor("DropShadowColor", (Color)ColorConverter.ConvertFromString("#FF333333"));
                    // These four background stops and BorderColor below are the only entries that
                    // differ from Default.
                    colors.AddColor("BackgroundColor0", (Color)ColorConverter.ConvertFromString("#FFFAFAFA"));
                    colors.AddColor("BackgroundColorh1", (Color)ColorConverter.ConvertFromString("#FFF6F6F6"));
                    colors.AddColor("BackgroundColorh2", (Color)ColorConverter.ConvertFromString("#FFF0F0F0"));
                    colors.AddColor("BackgroundColor1", (Color)ColorConverter.ConvertFromString("#FFE8E8E8"));
                    colors.AddColor("BorderColor", (Color)ColorConverter.ConvertFromString("#FFC9C9C9"));
                    colors.AddColor("InnerBorderPenColor0", (Color)ColorConverter.ConvertFromString("#FAFFFFFF"));
                    colors.AddColor("InnerBorderPenColor1", (Color)ColorConverter.ConvertFromString("#85FFFFFF"));

                    _Faded = colors;
                }

                return _Faded;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Stores a color and a matching frozen solid brush. For example,
        /// "HoverBackgroundOverlayColor0" adds the color under that name and a brush under
        /// "HoverBackgroundOverlayBrush0". A duplicate color key throws at the first Add, before
        /// anything is stored.
        /// </summary>
        void AddColor(String colorKey, Color color)
        {
            colorResources.Add(colorKey, color);
            // String.Replace changes every occurrence of "Color", and it is case-sensitive, so a
            // key without the exact text "Color" keeps its name in the brush table too.
            String key = colorKey.Replace("Color", "Brush");
            SolidColorBrush brush = new SolidColorBrush(color);
            // Frozen so that one brush can be handed out to every caller and every thread without
            // being copied.
            brush.Freeze();
            brushResources.Add(key, brush);
        }

        /// <summary>
        /// Uses TryGetValue, so a missing key does not throw. It returns the default Color, whose
        /// channels, alpha included, are all zero, so the result draws as fully transparent.
        /// </summary>
        public Color FindColor(String key)
        {
            Color color;
            colorResources.TryGetValue(key, out color);
            return color;
        }

        /// <summary>
        /// Returns the stored brush, or null when the key is absent. Callers that build pens pass
        /// this null straight through as the pen's brush.
        /// </summary>
        public Brush FindBrush(String key)
        {
            Brush brush;
            brushResources.TryGetValue(key, out brush);
            return brush;
        }

        /// <summary>
        /// The accessors store nothing, so subscribing or unsubscribing has no effect and no
        /// handler is ever called. Bindings that listen for changes on this object will never be
        /// notified.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                // This type is not changable after creation.  Since we don't differentiate between
                // different instances of ChromeColors, we save the cost of event handling here.
            }
            remove
            {
                // This type is not changable after creation.  Since we don't differentiate between
                // different instances of ChromeColors, we save the cost of event handling here.
            }
        }

        #endregion
    }
}
