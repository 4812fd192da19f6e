/*
 * Drives the quoting screen: parts imported from DXF files collect in an observable list bound to
 * the parts grid, the library grids edit GlobalDatabase's shared collections directly, and the
 * combo boxes offer distinct names taken from those collections. A calculation reads and checks
 * every input and remembers them for the next start. It multiplies each part's quantity by the
 * target set count, runs the nesting engine without blocking the window and passes the result to
 * QuoteCalculator for the summary text and the ranked report. Saving the library or editing a
 * density reloads the combo choices so new names can be picked.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace LaserQuotingApp
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Rows of the parts grid, which the grid edits in place. The calculation never hands these
        /// objects to the nesting engine, only scaled copies, so the quantities shown here stay per
        /// set.
        /// </summary>
        private readonly ObservableCollection<PartUIItem> _parts = new();

        public MainWindow()
        {
            InitializeComponent();
            // 两个页面构造时会重读 GlobalDatabase，先建页面再绑定材料库表格。
            FrameProcess.Navigate(new ProcessPage());
            FrameAuxiliary.Navigate(new AuxiliaryPage());

            GridParts.ItemsSource = _parts;
            GridMaterials.ItemsSource = GlobalDatabase.Materials;
            GridScraps.ItemsSource = GlobalDatabase.Scraps;
            GridRates.ItemsSource = GlobalDatabase.Rates;
            GridExtraFees.ItemsSource = GlobalDatabase.ExtraFees;
            // Choices are filled before ApplyStartValues runs, so the remembered names are set
            // against lists that already hold them.
            LoadQuoteChoices();
            ApplyStartValues();
        }

        #region 启动值与下拉

        /// <summary>
        /// Runs at startup and after every library save or density edit, so names added to
        /// GlobalDatabase become selectable.
        /// </summary>
        private void LoadQuoteChoices()
        {
            FillChoices(CmbMaterial, GlobalDatabase.GetDistinctMaterialNames());
            FillChoices(CmbScrap, GlobalDatabase.GetDistinctScrapNames());
            FillChoices(CmbRate, GlobalDatabase.GetDistinctRateNames());
            FillChoices(CmbProcessMaterial, GlobalDatabase.GetDistinctProcessMaterials());
        }

        /// <summary>重读下拉项，原选中项还在时保持选中。</summary>
        private static void FillChoices(ComboBox box, List<string> names)
        {
            // The old selection is read before the list is replaced, then kept only if the new
            // list still holds the same string. For example, with "Q235" selected, a new list of
            // "SUS304" and "Q235" keeps "Q235", a list without it selects "SUS304", and an empty
            // list leaves nothing selected.
            string? selected = box.SelectedItem as string;
            box.ItemsSource = names;
            box.SelectedItem = selected != null && names.Contains(selected) ? selected : names.FirstOrDefault();
        }

        private void CmbProcessMaterial_DropDownOpened(object sender, EventArgs e)
        {
            // 工艺参数页保存后的新材质在下拉展开时就能选到。
            FillChoices(CmbProcessMaterial, GlobalDatabase.GetDistinctProcessMaterials());
        }

        /// <summary>先用板型预设，再用上次报价填写过的各项。</summary>
        private void ApplyStartValues()
        {
            // The snapshot has no field for other hours or the note, so those two always come from
            // the preset. Its board length and width texts, when stored, replace the preset
            // numbers set here.
            BoardPreset preset = BoardPresetStore.Current;
            TxtBoardLength.Text = preset.BoardLength.ToString();
            TxtBoardWidth.Text = preset.BoardWidth.ToString();
            TxtOtherHours.Text = preset.OtherHours.ToString();
            TxtNote.Text = preset.Note;

            LastMatrixSnapshot? last = LastMatrixInputStore.Current;
            // With no snapshot only the preset fields are filled; target quantity, thickness,
            // spacing and margin keep whatever the window starts with.
            if (last == null)
            {
                return;
            }
            // Each remembered field is applied only when it was stored, so a snapshot missing some
            // entries leaves those controls as they were.
            if (last.MaterialName != null) CmbMaterial.SelectedItem = last.MaterialName;
            if (last.ScrapName != null) CmbScrap.SelectedItem = last.ScrapName;
            if (last.RateName != null) CmbRate.SelectedItem = last.RateName;
            if (last.ProcessMaterialName != null) CmbProcessMaterial.SelectedItem = last.ProcessMaterialName;
            if (last.TargetQtyText != null) TxtTargetQty.Text = last.TargetQtyText;
            if (last.BoardLengthText != null) TxtBoardLength.Text = last.BoardLengthText;
            if (last.BoardWidthText != null) TxtBoardWidth.Text = last.BoardWidthText;
            if (last.ThicknessText != null) TxtThickness.Text = last.ThicknessText;
            if (last.PartSpacingText != null) TxtPartSpacing.Text = last.PartSpacingText;
            if (last.MarginText != null) TxtMargin.Text = last.MarginText;
        }

        #endregion

        #region 零件

        private void BtnImportDxf_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "导入 DXF 零件",
                Filter = "DXF 图纸 (*.dxf)|*.dxf",
                Multiselect = true
            };
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            var failed = new List<string>();
            foreach (string path in dialog.FileNames)
            {
                // Each file becomes one part named after the file, starting at one piece per set;
                // the quantity can be changed in the grid afterwards.
                var item = new PartUIItem { FilePath = path, Name = Path.GetFileNameWithoutExtension(path), Quantity = 1 };
                PartGeometry? geometry;
                try
                {
                    // A file that raises InvalidDataException is listed by the exception message,
                    // and one that yields no geometry is listed by its file name. In both cases
                    // the part is not added and the loop goes on to the next file.
                    geometry = IntelligentNestingEngine.BuildPartGeometry(item);
                }
                catch (InvalidDataException ex)
                {
                    failed.Add(ex.Message);
                    continue;
                }
                if (geometry == null)
                {
                    failed.Add(Path.GetFileName(path));
                    continue;
                }
                // The grid columns hold preformatted text, so a 120.5 by 80 part shows "120.5 x
                // 80". The pierce count is the number of contours, one pierce per contour, the
                // same count QuoteCalculator charges for.
                item.PartSize = $"{geometry.Width:0.##} x {geometry.Height:0.##}";
                item.PartArea = geometry.NetArea.ToString("0.##");
                item.CutLength = geometry.CutLengthMeters.ToString("0.###");
                item.PierceCount = geometry.Contours.Count;
                _parts.Add(item);
            }

            // Failures are reported once, after all files are handled, and the parts that did load
            // stay in the list.
            if (failed.Count > 0)
            {
                MessageBox.Show(this, "以下文件没有读出闭合的切割轮廓，未导入：\n" + string.Join("\n", failed),
                    "导入 DXF", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void BtnRemovePart_Click(object sender, RoutedEventArgs e)
        {
            // The selection is copied with ToList first, because removing rows from the bound
            // collection changes SelectedItems while it is being enumerated.
            foreach (PartUIItem item in GridParts.SelectedItems.OfType<PartUIItem>().ToList())
            {
                _parts.Remove(item);
            }
        }

        #endregion

        #region 报价

        private async void BtnCalculate_Click(object sender, RoutedEventArgs e)
        {
            // Commits a cell still being edited in the parts grid, so a quantity typed but not yet
            // confirmed is included.
            GridParts.CommitEdit(DataGridEditingUnit.Row, true);

            var problems = new List<string>();
            string materialName = CmbMaterial.SelectedItem as string ?? string.Empty;
            string scrapName = CmbScrap.SelectedItem as string ?? string.Empty;
            string rateName = CmbRate.SelectedItem as string ?? string.Empty;
            MaterialItem? material = GlobalDatabase.FindMaterialByDisplayName(materialName);
            ScrapItem? scrap = GlobalDatabase.FindScrapByDisplayName(scrapName);
            RateItem? rate = GlobalDatabase.FindRateByDisplayName(rateName);
            if (material == null) problems.Add("请选择材料");
            if (scrap == null) problems.Add("请选择废料");
            if (rate == null) problems.Add("请选择切割工艺");

            // All checks run before anything is shown, so every problem appears together in one
            // message.
            if (!int.TryParse(TxtTargetQty.Text, out int targetSets) || targetSets <= 0) problems.Add("目标套数须为大于 0 的整数");
            double boardLength = ReadNumber(TxtBoardLength, "板长", false, problems);
            double boardWidth = ReadNumber(TxtBoardWidth, "板宽", false, problems);
            double thickness = ReadNumber(TxtThickness, "板厚", false, problems);
            double spacing = ReadNumber(TxtPartSpacing, "零件间距", true, problems);
            double margin = ReadNumber(TxtMargin, "板边留边", true, problems);
            double otherHours = ReadNumber(TxtOtherHours, "其他工时", true, problems);
            if (_parts.Count == 0) problems.Add("请先导入 DXF 零件");

            // The null tests on material, scrap and rate repeat what the problem list already
            // covers, and they let the code below use these three as non-null.
            if (problems.Count > 0 || material == null || scrap == null || rate == null)
            {
                MessageBox.Show(this, string.Join("\n", problems), "无法计算报价", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string? processMaterial = CmbProcessMaterial.SelectedItem as string;
            // Inputs are remembered only after they pass validation and before nesting runs, so a
            // nesting that fails later still restores them at the next start. The snapshot keeps
            // the texts as typed, while the preset keeps the parsed numbers.
            LastMatrixInputStore.Save(new LastMatrixSnapshot
            {
                MaterialName = materialName,
                ScrapName = scrapName,
                RateName = rateName,
                ProcessMaterialName = processMaterial,
                TargetQtyText = TxtTargetQty.Text,
                BoardLengthText = TxtBoardLength.Text,
                BoardWidthText = TxtBoardWidth.Text,
                ThicknessText = TxtThickness.Text,
                PartSpacingText = TxtPartSpacing.Text,
                MarginText = TxtMargin.Text
            });
            BoardPresetStore.Save(new BoardPreset
            {
                BoardLength = boardLength,
                BoardWidth = boardWidth,
                OtherHours = otherHours,
                Note = TxtNote.Text
            });
            // The process row is looked up by the process material and the raw thickness text. The
            // row may be null, which QuoteCalculator treats as no cutting speed, so processing
            // time then comes only from other hours.
            ProcessParamModel? process = GlobalDatabase.FindProcessByDisplayName(processMaterial ?? string.Empty, TxtThickness.Text);

            // 每个零件按目标套数放大件数后排版。
            List<PartUIItem> copies = _parts.Select(p => new PartUIItem
            {
                FilePath = p.FilePath,
                Name = p.Name,
                Quantity = p.Quantity * targetSets,
                PartSize = p.PartSize,
                CutLength = p.CutLength
            }).ToList();

            // The button is disabled while the nesting is awaited, so a second click cannot start
            // a parallel run; the finally block re-enables it even when an exception leaves the
            // try.
            BtnCalculate.IsEnabled = false;
            try
            {
                // The engine gets the scaled copies, so a part set to 3 per set with 10 target
                // sets is nested as 30 pieces. PartArea and PierceCount are not carried into the
                // copies.
                NestingResult nesting = await new IntelligentNestingEngine().RunNestingAsync(copies, boardLength, boardWidth, spacing, margin);
                // Oversized parts only produce a warning; the quote still goes ahead with the
                // pieces that were placed.
                if (nesting.HasOversizedPart)
                {
                    MessageBox.Show(this, "以下零件超出板材可用区，未能排入：\n" +
                                          string.Join("\n", nesting.Shortfalls.Select(s => $"{s.Key} × {s.Value}")),
                        "零件超尺寸", MessageBoxButton.OK, MessageBoxImage.Warning);
                }

                // Extra fees are read straight from the shared library collection, so fee rows
                // changed in the library grid count even before the library is saved to disk.
                QuoteResult quote = QuoteCalculator.Calculate(nesting, material, scrap, rate, process, thickness,
                    boardLength, boardWidth, targetSets, otherHours, GlobalDatabase.ExtraFees);
                TxtSummary.Text =
                    $"用板 {quote.Sheets} 张 · 利用率 {quote.Utilization:0.0%} · 外包利用率 {quote.OuterUtilization:0.0%} · " +
                    $"板重 {quote.BoardWeightKg:0.00} kg · 废料 {quote.ScrapWeightKg:0.00} kg\n" +
                    $"材料费 ￥{quote.MaterialCost:0.00} · 切割费 ￥{quote.CuttingCost:0.00} · 穿孔费 ￥{quote.PierceCost:0.00} · " +
                    $"附加费 ￥{quote.ExtraFeeCost:0.00} · 废料抵扣 ￥{quote.ScrapDeduction:0.00}\n" +
                    $"总价 ￥{quote.FinalPrice:0.00} · 平均单价 ￥{quote.AverageUnitPrice:0.00} · 排版策略：{nesting.StrategyName}";
                GridReport.ItemsSource = QuoteCalculator.BuildReport(quote, nesting);
            }
            catch (InvalidDataException ex)
            {
                // 导入后图纸被移走、占用或改坏：报出来，不拿缺了零件的结果报价。
                MessageBox.Show(this, ex.Message, "无法计算报价", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                BtnCalculate.IsEnabled = true;
            }
        }

        /// <summary>读一个数值框；非数字、或不允许 0 时 ≤ 0、允许 0 时 &lt; 0，都记为问题。</summary>
        private static double ReadNumber(TextBox box, string label, bool allowZero, List<string> problems)
        {
            // Returns the parsed value even when it is rejected, relying on the caller to stop on
            // a non-empty problem list; text that does not parse gives 0. Parsing follows the
            // current culture. For example, "0" is accepted for spacing but reported for board
            // length, and "-3" is reported for both.
            if (!double.TryParse(box.Text, out double value) || value < 0 || (!allowZero && value == 0))
            {
                problems.Add(allowZero ? $"{label}须为不小于 0 的数字" : $"{label}须为大于 0 的数字");
            }
            return value;
        }

        #endregion

        #region 材料库与对话框

        private void BtnSaveLibrary_Click(object sender, RoutedEventArgs e)
        {
            // Rows still being edited in any library grid are committed first, or the edit would
            // be missing from what SaveToDisk writes. The combo boxes are then reloaded so added
            // or renamed entries can be picked.
            foreach (DataGrid grid in new[] { GridMaterials, GridScraps, GridRates, GridExtraFees })
            {
                grid.CommitEdit(DataGridEditingUnit.Row, true);
            }
            GlobalDatabase.SaveToDisk();
            LoadQuoteChoices();
        }

        private void BtnDensity_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new MaterialDensityDialog { Owner = this };
            if (dialog.ShowDialog() != true || dialog.SelectedMaterial is not { } picked)
            {
                return;
            }

            // The picked material is matched on its raw name. When none matches, a new entry is
            // added with unit price 0, so its material cost stays 0 until a price is entered.
            MaterialItem? material = GlobalDatabase.Materials.FirstOrDefault(m => m.Name == picked.Name);
            if (material == null)
            {
                material = new MaterialItem { Name = picked.Name, UnitPrice = 0 };
                GlobalDatabase.Materials.Add(material);
            }
            material.Density = picked.Density;
            GlobalDatabase.SaveToDisk();
            // Refreshes the grid so the changed density shows. The combo box is then set to the
            // material's cleaned display name, not its raw name.
            GridMaterials.Items.Refresh();
            LoadQuoteChoices();
            CmbMaterial.SelectedItem = GlobalDatabase.CleanDisplayName(picked.Name);
        }

        private void BtnMemo_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the other windows opened here, the memo window opens modeless, so the main
            // window stays usable.
            new MemoWindow { Owner = this }.Show();
        }

        private void BtnVault_Click(object sender, RoutedEventArgs e)
        {
            // The vault opens only when the auth dialog closes with true, and its key is fetched
            // only then.
            if (new AuthDialog { Owner = this }.ShowDialog() == true)
            {
                new VaultWindow(VaultStore.GetKey()) { Owner = this }.ShowDialog();
            }
        }

        private void BtnDongle_Click(object sender, RoutedEventArgs e)
        {
            new DongleLicenseWindow { Owner = this }.ShowDialog();
        }

        #endregion
    }
}
