namespace RENDANOR.MDF.Sorter 
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
  /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// The DataContext is assigned by App after construction.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
