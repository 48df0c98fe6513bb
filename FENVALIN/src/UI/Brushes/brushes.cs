/*
 * Gives typed access to colour and brush entries in XAML resource dictionaries, and hands out
 * shared SolidColorBrush instances per colour. AppColors and each theme dictionary are
 * ResourceDictionary subclasses whose properties look entries up by key string. BrushDictionaries
 * creates each theme dictionary on first read and returns that same instance afterwards.
 * ColorToBrushDictionary keeps one brush per colour value for the life of the process.
 */
#region Namespaces
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
#endregion

namespace FENVALIN.UI.Brushes
{
    #region AppColors
        /// <summary>
        /// Interaction logic for AppColors.xaml
        /// </summary>
        public partial class AppColors : ResourceDictionary
        {
            /// <summary>
            /// A shared instance is created when the type initialises; the constructor stays
            /// public, so other independent copies can still be made.
            /// </summary>
            public static AppColors Instance { get; } = new AppColors();
            public AppColors() : base() 
            {
                // Loads the XAML entries; every key lookup below finds nothing until this has run.
                InitializeComponent();
            }

            /// <summary>
            /// The indexer lookup combined with "as" yields null when the key is absent or the
            /// entry is not a Brush, so callers must expect null rather than an exception.
            /// </summary>
            public Brush RedBrush => this["RedBrush"] as Brush;
            public Brush RedBrightBrush => this["RedBrightBrush"] as Brush;
            public Brush GrayBrush => this["GrayBrush"] as Brush;
            public Brush GrayBrightBrush => this["GrayBrightBrush"] as Brush;
            public Brush BlueBrush => this["BlueBrush"] as Brush;
            public Brush BlueBrightBrush => this["BlueBrightBrush"] as Brush;
        } 
        #endregion

    #region Brush Dictionaries
        public static class BrushDictionaries
        {
            /// <summary>
            /// Returns the shared cached Blue dictionary, whereas CreateMainAppBrushes builds a
            /// separate dictionary on every call, so changes made to that copy do not reach the
            /// shared one.
            /// </summary>
            public static ResourceDictionary MainAppBrushes => Blue;
            public static ResourceDictionary CreateMainAppBrushes() => new Brushes_Blue();
            public static ResourceDictionary AltAppBrushes => Teal;

            static Brushes_Blue __blue;
            /// <summary>
            /// The first read creates the dictionary and stores it in the backing field; every
            /// later read returns that stored instance.
            /// </summary>
            public static Brushes_Blue Blue => __blue ?? (__blue = new Brushes_Blue());

            static Brushes_Maroon __maroon;
            public static Brushes_Maroon Maroon => __maroon ?? (__maroon = new Brushes_Maroon());

            static Brushes_Green __green;
            public static Brushes_Green Green => __green ?? (__green = new Brushes_Green());

            static Brushes_Forest __forest;
            public static Brushes_Forest Forest => __forest ?? (__forest = new Brushes_Forest());

            static Brushes_Orange __orange;
            public static Brushes_Orange Orange => __orange ?? (__orange = new Brushes_Orange());

            static Brushes_DarkOrange __darkOrange;
            public static Brushes_DarkOrange DarkOrange => __darkOrange ?? (__darkOrange = new Brushes_DarkOrange());

            static Brushes_Red __red;
            public static Brushes_Red Red => __red ?? (__red = new Brushes_Red());

            static Brushes_Pink __pink;
            public static Brushes_Pink Pink => __pink ?? (__pink = new Brushes_Pink());

            static Brushes_Teal __teal;
            public static Brushes_Teal Teal => __teal ?? (__teal = new Brushes_Teal());

            static Brushes_Violet __violet;
            public static Brushes_Violet Violet => __violet ?? (__violet = new Brushes_Violet());

            static Brushes_Yellow __yellow;
            public static Brushes_Yellow Yellow => __yellow ?? (__yellow = new Brushes_Yellow());

            static Brushes_Gray __gray;
            public static Brushes_Gray Gray => __gray ?? (__gray = new Brushes_Gray());

            static Brushes_Purple __purple;
            public static Brushes_Purple Purple => __purple ?? (__purple = new Brushes_Purple());
        } 
        #endregion

    #region BrushesBase
    /// <summary>
    /// Color properties unbox with a cast, so a missing key or a value of another type throws.
    /// Brush properties use "as" and return null in the same cases.
    /// </summary>
    public class BrushesBase : ResourceDictionary
    {
        public BrushesBase() : base() { }


        /// <see cref="Color"/>
        public Color MetroAccentColor => (Color)this["MetroAccentColor"]; // Theme-specific color
        /// <see cref="Brush"/>
        public Brush MetroAccentBrush => this["MetroAccentBrush"] as Brush; // Theme-specific color

        /// <see cref="Color"/>
        public Color MetroAccentHighlightColor => (Color)this["MetroAccentHighlightColor"]; // Theme-specific color
        /// <see cref="Brush"/>
        public Brush MetroAccentHighlightBrush => this["MetroAccentHighlightBrush"] as Brush; // Theme-specific color

        /// <see cref="Brush"/>
        public Brush BackgroundBrush => this["BackgroundBrush"] as Brush;
        /// <see cref="Brush"/>
        public Brush MouseOverBackgroundBrush => this["MouseOverBackgroundBrush"] as Brush;
        /// <see cref="Brush"/>
        public Brush MouseOverStatusBarForegroundBrush => this["MouseOverStatusBarForegroundBrush"] as Brush;

        /// <see cref="Color"/>
        public Color SelectedBackgroundColor => (Color)this["SelectedBackgroundColor"];
        /// <see cref="Brush"/> 
        public Brush SelectedBackgroundBrush => this["SelectedBackgroundBrush"] as Brush;
        /// <see cref="Color"/>
        public Color PressedBackgroundColor => (Color)this["PressedBackgroundColor"];
        /// <see cref="Brush"/>
        public Brush PressedBackgroundBrush => this["PressedBackgroundBrush"] as Brush;
        /// <see cref="Brush"/>
        public Brush PressedStatusBarBackgroundBrush => this["PressedStatusBarBackgroundBrush"] as Brush;
        /// <see cref="Brush"/>
        public Brush LightAccentBrush => this["LightAccentBrush"] as Brush;
    } 
    #endregion

    public class ColorToBrushDictionary
    {
        public static ColorToBrushDictionary Instance { get; } = new ColorToBrushDictionary();
        /// <summary>
        /// Keyed by Color value, so equal colours share one brush; entries are only ever added.
        /// </summary>
        private Dictionary<Color, SolidColorBrush> __cache { get; } = new Dictionary<Color, SolidColorBrush>();
        private ColorToBrushDictionary() { }

        /// <summary>
        /// The first call for a colour creates a brush and stores it, and later calls return that
        /// same instance. For example, two requests for the same ARGB value receive one shared
        /// object.
        /// </summary>
        public SolidColorBrush Brush(Color key)
        {
            if (!__cache.ContainsKey(key))
            {
                return __cache[key] = new SolidColorBrush(key);
            }
            else
            {
                return __cache[key] ;
            }
        }
    }
}
