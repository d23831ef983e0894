/*
 * Single-window host that starts on LoginView; views switch screens by calling Navigate, which
 * replaces the content area.
 */
using System.Windows;
using System.Windows.Controls;
using PrileVex.App.Views;

namespace PrileVex.App
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            Navigate(new LoginView());
        }

        public void Navigate(UserControl view)
        {
            ContentArea.Content = view;
        }
    }
}
