/*
 * Edits the list of cutting process parameters kept in GlobalDatabase.Processes. The constructor
 * loads the store from disk and fills a page-local collection with copies of its rows. If the
 * store is empty, it adds two default rows instead. Adding and deleting rows change only the local
 * list. Save replaces the store's contents with fresh copies, writes them to disk, and shows a
 * toast that fades in, stays two seconds, then fades out.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace LaserQuotingApp
{
    public partial class ProcessPage : Page
    {
        public ObservableCollection<ProcessParamModel> ProcessList { get; set; }
        public ProcessPage()
        {
            InitializeComponent();
            GlobalDatabase.LoadFromDisk();
            ProcessList = new ObservableCollection<ProcessParamModel>();
            if (GlobalDatabase.Processes.Count > 0)
            {
                foreach (ProcessParamModel process in GlobalDatabase.Processes)
                {
                    // Copies keep edits made in the grid out of the shared store until the user
                    // saves.
                    ProcessList.Add(CloneProcess(process));
                }
            }
            else
            {
                ProcessList.Add(new ProcessParamModel { Material = "普通碳钢板", Thickness = "2.0", Gas = "空气", Speed = "20.0", Pierce = "1.0", Move = "0.5" });
                ProcessList.Add(new ProcessParamModel { Material = "304不锈钢", Thickness = "1.0", Gas = "氮气", Speed = "35.0", Pierce = "1.0", Move = "0.5" });
            }
            ProcessItemsControl.ItemsSource = ProcessList;
        }
        private static ProcessParamModel CloneProcess(ProcessParamModel source)
        {
            return new ProcessParamModel
            {
                Material = source.Material,
                Thickness = source.Thickness,
                Gas = source.Gas,
                Speed = source.Speed,
                Pierce = source.Pierce,
                Move = source.Move
            };
        }
        private void BtnAddProcess_Click(object sender, RoutedEventArgs e) { ProcessList.Add(new ProcessParamModel { Material = "新材质", Thickness = "1.0", Gas = "空气", Speed = "10.0", Pierce = "1.0", Move = "0.5" }); }
        /// <summary>
        /// Each delete button's DataContext is the row item it sits in, so only that row is
        /// removed.
        /// </summary>
        private void BtnDeleteRow_Click(object sender, RoutedEventArgs e) { if (sender is Button btn && btn.DataContext is ProcessParamModel m) { ProcessList.Remove(m); } }
        private async void BtnSaveConfig_Click(object sender, RoutedEventArgs e)
        {
            // Moving focus to the button lets a text box that commits on lost focus push its
            // pending edit before the rows are copied.
            BtnSaveConfig.Focus();
            // Clearing before re-adding makes the store match the page exactly, including deleted
            // rows. Copying again means later unsaved edits do not leak into the store.
            GlobalDatabase.Processes.Clear();
            foreach (ProcessParamModel process in ProcessList)
            {
                GlobalDatabase.Processes.Add(CloneProcess(process));
            }
            GlobalDatabase.SaveToDisk();
            ToastOverlay.Visibility = Visibility.Visible;
            var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.3));
            ToastOverlay.BeginAnimation(UIElement.OpacityProperty, fadeIn);
            // Awaiting instead of blocking keeps the UI responsive while the toast is shown.
            await Task.Delay(2000);
            var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(0.5));
            // Collapsing after the fade removes the invisible overlay from layout and hit testing.
            fadeOut.Completed += (s, ev) => { ToastOverlay.Visibility = Visibility.Collapsed; };
            ToastOverlay.BeginAnimation(UIElement.OpacityProperty, fadeOut);
        }
    }
    /// <summary>
    /// Every value is kept as a string, so the page does no numeric checking of thickness, speed or
    /// times.
    /// </summary>
    public class ProcessParamModel
    {
        public string Material { get; set; } = string.Empty;
        public string Thickness { get; set; } = string.Empty;
        public string Gas { get; set; } = string.Empty;
        public string Speed { get; set; } = string.Empty;
        public string Pierce { get; set; } = string.Empty;
        public string Move { get; set; } = string.Empty;
        /// <summary>
        /// The fixed gas choices feed the row's selector, and this attribute keeps them out of
        /// System.Text.Json output.
        /// </summary>
        [JsonIgnore]
        public string[] GasOptions { get; } = new[] { "空气", "氧气", "氮气" };
    }
}
