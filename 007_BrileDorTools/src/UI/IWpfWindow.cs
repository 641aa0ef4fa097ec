/*
 * WPF window contract: a modal show that returns a nullable bool, a modeless show, close, and a
 * DataContext.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace BrileDor.Tools.UI
{
    public interface IWpfWindow
    {
        Nullable<bool> ShowDialog();
        void Show();
        void Close();

        object DataContext { set; get; }
    }
}
