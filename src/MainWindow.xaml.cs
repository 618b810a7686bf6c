/*
 * Hosts a WPF window bound to a view model built with the window's Dispatcher; closing the window
 * calls the view model's Close, and checked radio buttons with integer labels set its ISO.
 */
using System.ComponentModel;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;

namespace fps1000
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        Fps1000ViewModel ViewModel;

        public MainWindow()
        {
            InitializeComponent();
            // The view model serves as the binding data context and stays in a field so the
            // handlers below can reach it.
            DataContext = ViewModel = new Fps1000ViewModel(Dispatcher);
            ViewModel.CurrentFrameChanged += ViewModel_CurrentFrameChanged;
            Closing += MainWindow_Closing;
        }

        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            ViewModel.Close();
        }

        private void ViewModel_CurrentFrameChanged(int frame)
        {
        }

        /// <summary>
        /// Reads through to the view model; assignments are ignored.
        /// </summary>
        public int CurrentFrame
        {
            get { return ViewModel.CurrentFrame; }
            set { }
        }

        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {

        }

        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            var rb = sender as RadioButton;
            if (rb != null)
            {
                // A radio button's label is read as the ISO and sent to the camera; labels that are
                // not whole numbers leave the ISO unchanged.
                var content = rb.Content.ToString();
                int iso = 0;
                if(int.TryParse(content, out iso))
                {
                    // The parsed value is turned back into a string, so a label of 0800 is sent as
                    // 800.
                    ViewModel.ISO = iso.ToString();
                }
            }
        }

    }
}
