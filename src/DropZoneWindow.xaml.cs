/*
 * Small window that takes files dragged onto it and hands them to the main window for immediate
 * conversion. It closes itself after any drop.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace CadConverter
{
    public partial class DropZoneWindow : Window
    {
        public DropZoneWindow()
        {
            InitializeComponent();
        }

        private void OnDragOver(object sender, DragEventArgs e)
        {
            // Copy is offered only for file lists; any other data gets the no-drop effect.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void OnDrop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                // A main window is created and shown only when none is set, and the files are
                // passed on only if the current MainWindow is of type MainWindow.
                EnsureMainWindow();
                if (Application.Current.MainWindow is MainWindow main)
                {
                    main.AddFilesFromExternal(files);
                    main.StartConvertFromExternal();
                }
            }
            // Closes on every drop, including drops that carry no file data.
            Close();
        }

        private static void EnsureMainWindow()
        {
            if (Application.Current.MainWindow == null)
            {
                var main = new MainWindow();
                Application.Current.MainWindow = main;
                main.Show();
            }
        }
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
