/*
 * Collects angiogenesis result images in an observable collection that serves as the XAML image
 * grid's ItemsSource, so each added image appears in the grid without further calls. Initialize
 * and Clear both empty the collection, and ScrollToEnd brings the newest image into view.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace WpfApp1.Viewers
{
    /// <summary>
    /// Viewer control for Angiogenesis assay - displays tube formation images.
    /// </summary>
    public partial class AngiogenesisViewer : UserControl, IAssayViewer
    {
        /// <summary>
        /// Because this is a bound ItemsSource, it has to be changed on the UI thread, and AddImage
        /// does not marshal there itself.
        /// </summary>
        private ObservableCollection<BitmapImage> _images = new ObservableCollection<BitmapImage>();

        public event EventHandler? ViewerDetached;

        /// <summary>
        /// A new array is built on every access; ImageAnalyzer_Angio_Ring is accepted here as well.
        /// </summary>
        public vellefen.AssayType[] SupportedAssayTypes => new[] 
        { 
            vellefen.AssayType.AngiogenesisTubeFormation,
            vellefen.AssayType.ImageAnalyzer_Angio_Ring
        };

        public AngiogenesisViewer()
        {
            InitializeComponent();
            ImageGridViewer.ItemsSource = _images;
        }

        public void Initialize()
        {
            Clear();
        }

        public void Clear()
        {
            _images.Clear();
        }

        public bool IsCompatibleWith(vellefen.AssayType assayType)
        {
            foreach (var type in SupportedAssayTypes)
            {
                if (type == assayType)
                    return true;
            }
            return false;
        }

        public void AddImage(BitmapImage image)
        {
            // Null images are ignored.
            if (image != null)
            {
                _images.Add(image);
            }
        }

        public void ScrollToEnd()
        {
            GraphicsScrollViewer.ScrollToEnd();
        }
    }
}
