using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Landscape.QuickMound.Views
{
    /// <summary>
    /// Interaction logic for MoundSlopeCurvatureUC.xaml
    /// </summary>
    public partial class MoundSlopeCurvatureUC : UserControl, INotifyPropertyChanged
    {
        // Max X and Y value
        const double maxX = 300;
        /// <summary>
        /// In WPF y grows downward, so y = 0 is the mound top and y = maxY is the base line.
        /// </summary>
        const double maxY = 100;

        // Radius of arc shown
        const double arcRadius = 3;

        /// <summary>
        /// Use INotifyPropertyChanged to notify XAML. of changes made the MoundProfile points
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        #region Public Properties
        private Point _Point1_Left;
        /// <summary>
        /// Left flat segment Start.
        /// </summary>
        public Point Point1_Left
        {
            get => _Point1_Left;
            set {
                _Point1_Left = value;
                OnPropertyChanged(nameof(Point1_Left));
            }
        }

        private Point _Point2_Left;
        /// <summary>
        /// Left flat segment End.
        /// </summary>
        public Point Point2_Left
        {
            get => _Point2_Left;
            set
            {
                _Point2_Left = value;
                OnPropertyChanged(nameof(Point2_Left));
            }
        }

        private Point _Point1_Right;
        /// <summary>
        /// Right flat segment Start.
        /// </summary>
        public Point Point1_Right
        {
            get => _Point1_Right;
            set {
                _Point1_Right = value;
                OnPropertyChanged(nameof(Point1_Right));
            }
        }

        private Point _Point2_Right;
        /// <summary>
        /// Right flat segment End.
        /// </summary>
        public Point Point2_Right
        {
            get => _Point2_Right;
            set
            {
                _Point2_Right = value;
                OnPropertyChanged(nameof(Point2_Right));
            }
        }

        public MoundSlopeCurvatureUC()
        {
            InitializeComponent();
            // The change callbacks do not fire for the registered defaults, so without these calls
            // all four points would stay at (0,0) until a curvature value changes.
            ComputeTopPoints(TopCurvature);
            ComputeBottomPoints(BaseCurvature);
        }

        /// <summary>
        /// Top Curvature profile value
        /// </summary>
        public double TopCurvature
        {
            get => (double)GetValue(TopCurvatureProperty);
            set => SetValue(TopCurvatureProperty, value);
        }
        public static readonly DependencyProperty TopCurvatureProperty =
            DependencyProperty.Register(
                nameof(TopCurvature), typeof(double),     // Property name & type
                typeof(MoundSlopeCurvatureUC),                       // Owner type
                new PropertyMetadata(35.0, OnTopCurvatureChanged) // Default & callback
            );

        /// <summary>
        /// Property Changed callback method
        /// </summary>
        private static void OnTopCurvatureChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The callback is static, so the instance must be recovered from the sender before
            // recomputing.
            if (d is MoundSlopeCurvatureUC contrl)
            {
                contrl.ComputeTopPoints((double)e.NewValue);
            }
        }

        /// <summary>
        /// Bottomm Curvature profile value
        /// </summary>
        public double BaseCurvature
        {
            get => (double)GetValue(BaseCurvatureProperty);
            set => SetValue(BaseCurvatureProperty, value);
        }
        public static readonly DependencyProperty BaseCurvatureProperty =
            DependencyProperty.Register(
                nameof(BaseCurvature), typeof(double),     // Property name & type
                typeof(MoundSlopeCurvatureUC),                       // Owner type
                new PropertyMetadata(55.0, OnBaseCurvatureChanged) // Default & callback
            );

        /// <summary>
        /// Property Changed callback method
        /// </summary>
        private static void OnBaseCurvatureChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is MoundSlopeCurvatureUC contrl)
            {
                contrl.ComputeBottomPoints((double)e.NewValue);
            }
        }

        /// <summary>
        /// Reference point for all 
        /// </summary>
        public Point Origin { get; set; } = new Point(150, 100);

        /// <summary>
        /// Base point 1 of profile
        /// </summary>
        public Point BasePoint1 { get; set; } = new Point(0, 100);
        /// <summary>
        /// Base point 2 of profile
        /// </summary>
        public Point BasePoint2 { get; set; } = new Point(150, 0);
        /// <summary>
        /// Base point 3 of profile
        /// </summary>
        public Point BasePoint3 { get; set; } = new Point(300, 100);      

        /// <summary>
        /// Arcs to show reference corner for curved profile
        /// </summary>
        public Size ArcSize { get; set; } = new Size(arcRadius, arcRadius);

        /// <summary>
        /// These are plain auto-properties that raise no PropertyChanged, so bindings only see
        /// their initial values. Each pair sits arcRadius either side of a base point's x.
        /// </summary>
        public Point ArcPoint1_A { get; set; } = new Point(-arcRadius, maxY);
        public Point ArcPoint1_B { get; set; } = new Point(arcRadius, maxY);

        /// <summary>
        /// 50 * 3 and 50 * 6 match the x of BasePoint2 (150) and BasePoint3 (300).
        /// </summary>
        public Point ArcPoint2_A { get; set; } = new Point(50*3 - arcRadius, 0);
        public Point ArcPoint2_B { get; set; } = new Point(50*3 + arcRadius, 0);

        public Point ArcPoint3_A { get; set; } = new Point(50 * 6 - arcRadius, maxY);
        public Point ArcPoint3_B { get; set; } = new Point(50 * 6 + arcRadius, maxY);
        #endregion

        #region Methods
        /// <summary>
        /// Compute Point for left and right profile offset segment based on top curvature value
        /// </summary>
        /// <param name="newTopCurvature"></param>
        private void ComputeTopPoints(double newTopCurvature)
        {
            // Top curvature is a percentage of the full width, split evenly around the centre x of
            // 150. For 35 this gives 300 × (0.5 − 0.175) = 97.5 and 202.5. At 0 both points meet
            // at 150, and at 100 they reach 0 and 300. Nothing clamps the value, so values outside
            // 0–100 put the points beyond the drawing width.
            Point1_Left = new Point(maxX * (0.5 - 0.5 * newTopCurvature / 100.0), 0);
            Point1_Right = new Point(maxX * (0.5 + 0.5 * newTopCurvature / 100.0), 0);
        }

        /// <summary>
        /// Compute Point for left and right profile offset segment based on bottom curvature value
        /// </summary>
        /// <param name="newBottomCurvature"></param>
        private void ComputeBottomPoints(double newBottomCurvature)
        {
            // Base curvature is inverted with 100 − value, so a larger value pulls the points
            // toward the centre. For 55 this gives 300 × (0.5 − 0.225) = 82.5 and 217.5. At 100
            // both points sit at 150.
            Point2_Left = new Point(maxX * (0.5 - 0.5 * ( 100.0 - newBottomCurvature) / 100.0), 100.0);
            Point2_Right = new Point(maxX * (0.5 + 0.5 * (100.0 - newBottomCurvature) / 100.0), 100.0);
        }
        #endregion
    }
}
