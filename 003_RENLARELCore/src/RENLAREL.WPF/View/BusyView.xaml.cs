/*
 * Code-behind that disposes its view model when it implements IDisposable and then clears
 * DataContext.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using RENLAREL.WPF.ViewModel;

namespace RENLAREL.WPF.View
{
    /// <summary>
    /// Interaction logic for BusyView.xaml
    /// </summary>
    public partial class BusyView : UserControl, IDisposable
    {
        public BusyView()
        {
            InitializeComponent();
        }

        public void Dispose()
        {
            if(DataContext is IDisposable viewModel)
                viewModel.Dispose();

            // Clearing DataContext removes the bindings' link to the disposed view model.
            DataContext = null;
        }
    }
}
