/*
 * Runs a WPF page of workshop calculators: laser-cut sheet weight and cost, press-brake die and
 * tonnage estimate, a bend-deduction lookup matrix, a console for tuning, importing and exporting
 * per-die deduction overrides, a blueprint viewer, and a K-factor back-calculation from a test
 * bend. Each input change reruns its matching calculation directly, and all numeric input goes
 * through TryParseNumber so both dot and local decimal separators parse. The tuning console shares
 * page fields: _suppressTuneEvents guards programmatic combo changes, while _toleranceAcknowledged
 * and _pendingImport hold two-click confirmations that LoadTuneRows clears whenever thickness or
 * die changes. While the page is loaded, the library's LibraryChanged event refreshes the matrix
 * and tonnage.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace LaserQuotingApp
{
    public partial class AuxiliaryPage : Page
    {
        /// <summary>
        /// Looked up by file name only; ResolveBlueprintPath searches several directories for it,
        /// and the load-failure hint repeats the same name.
        /// </summary>
        private const string BlueprintFileName = "233.png";

        // 下模标定控制台的状态
        private bool _suppressTuneEvents;       // 程序化改选下拉时屏蔽事件回环
        private bool _toleranceAcknowledged;    // 偏离 >30% 的双击确认
        private BendOverrideFile _pendingImport; // 待确认覆盖导入的校验稿
        private string _pendingImportPath;      // 待导入文件名（展示用）
        /// <summary>
        /// Rows currently bound to icTuneRows; BtnTuneSave reads parsed values from this same list,
        /// so it is replaced together with the ItemsSource.
        /// </summary>
        private List<DeductionTuneRow> _tuneRows = new List<DeductionTuneRow>();

        public AuxiliaryPage()
        {
            InitializeComponent();
            // Both material combos are bound before the calculations run, so the first results use
            // the preselected index-0 materials.
            BindCalcMaterials();
            BindBendingMaterials();
            CalculateMaterialCost();
            CalculateBendingLimits();
            RefreshBendMatrix();
            LoadBlueprintImage();
            Loaded += (s, e) =>
            {
                // Removing before adding keeps a page that is loaded again from receiving
                // LibraryChanged twice; the Unloaded removal lets the static event stop
                // referencing the page.
                BendDeductionLibrary.LibraryChanged -= OnBendLibraryChanged;
                BendDeductionLibrary.LibraryChanged += OnBendLibraryChanged;
            };
            Unloaded += (s, e) => BendDeductionLibrary.LibraryChanged -= OnBendLibraryChanged;
        }

        #region 激光切割材料物理成本推演引擎

        private void BindCalcMaterials()
        {
            GlobalDatabase.LoadFromDisk();
            cmbCalcMaterial.ItemsSource = GlobalDatabase.Materials;
            cmbCalcMaterial.DisplayMemberPath = "DensityLabel";
            // An empty material list leaves nothing selected, and CalculateMaterialCost then shows
            // the placeholder text.
            if (cmbCalcMaterial.Items.Count > 0)
            {
                cmbCalcMaterial.SelectedIndex = 0;
            }
        }

        private void CmbCalcMaterial_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CalculateMaterialCost();
        }

        private void CalcModule01_TextChanged(object sender, TextChangedEventArgs e)
        {
            CalculateMaterialCost();
        }

        private void CalculateMaterialCost()
        {
            // XAML-wired TextChanged and SelectionChanged handlers can fire while
            // InitializeComponent is still assigning named fields, so the method returns until
            // every control it touches exists.
            if (txtCalcWeight == null || txtCalcCost == null || cmbCalcMaterial == null || txtCalcLength == null || txtCalcWidth == null || txtCalcThickness == null)
            {
                return;
            }
            MaterialItem material = cmbCalcMaterial.SelectedItem as MaterialItem;
            // A missing material or any unparsable dimension shows placeholders rather than a
            // stale result; zero or negative dimensions are not rejected here.
            if (material == null || !TryParseNumber(txtCalcLength.Text, out double length) || !TryParseNumber(txtCalcWidth.Text, out double width) || !TryParseNumber(txtCalcThickness.Text, out double thickness))
            {
                txtCalcWeight.Text = "-- KG";
                txtCalcCost.Text = "￥ --";
                return;
            }

            // Example: 1000 × 500 × 2 with density 7.85 gives 10,000,000 / 1,000,000 = 7.85 KG,
            // and at unit price 6 the cost is 47.10.
            double weight = (length * width * thickness * material.Density) / 1000000.0;
            double cost = weight * material.UnitPrice;
            // Invariant formatting keeps a dot decimal separator regardless of system culture.
            txtCalcWeight.Text = weight.ToString("0.00", CultureInfo.InvariantCulture) + " KG";
            txtCalcCost.Text = "￥ " + cost.ToString("0.00", CultureInfo.InvariantCulture);
        }

        #endregion

        #region V 槽折弯力学极限预警引擎

        private void BindBendingMaterials(BendingMaterial selectItem = null)
        {
            GlobalDatabase.EnsureDefaultBendingMaterials();
            // Clearing ItemsSource first makes the ComboBox rebuild its items even when the same
            // collection instance is assigned again, so added or removed materials appear.
            cmbBendingMaterial.ItemsSource = null;
            cmbBendingMaterial.ItemsSource = GlobalDatabase.BendingMaterials;
            cmbBendingMaterial.DisplayMemberPath = "DisplayLabel";
            // The Contains check falls back to the first item when the requested material is no
            // longer in the list.
            if (selectItem != null && GlobalDatabase.BendingMaterials.Contains(selectItem))
            {
                cmbBendingMaterial.SelectedItem = selectItem;
            }
            else if (cmbBendingMaterial.Items.Count > 0)
            {
                cmbBendingMaterial.SelectedIndex = 0;
            }
        }

        private void CmbBendingMaterial_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CalculateBendingLimits();
        }

        private void CalcModule02_TextChanged(object sender, TextChangedEventArgs e)
        {
            CalculateBendingLimits();
        }

        private void BtnAddBendingMaterial_Click(object sender, RoutedEventArgs e)
        {
            txtNewMaterialName.Text = string.Empty;
            txtNewMaterialK.Text = string.Empty;
            AddBendingMaterialOverlay.Visibility = Visibility.Visible;
        }

        private void BtnCancelNewBendingMaterial_Click(object sender, RoutedEventArgs e)
        {
            txtNewMaterialName.Text = string.Empty;
            txtNewMaterialK.Text = string.Empty;
            AddBendingMaterialOverlay.Visibility = Visibility.Collapsed;
        }

        private void BtnConfirmNewBendingMaterial_Click(object sender, RoutedEventArgs e)
        {
            string name = txtNewMaterialName.Text.Trim();
            // A blank name or unparsable factor leaves the overlay open with no message; the
            // factor is not range-checked.
            if (string.IsNullOrWhiteSpace(name) || !TryParseNumber(txtNewMaterialK.Text, out double kFactor))
            {
                return;
            }

            BendingMaterial item = new BendingMaterial
            {
                Name = name,
                KFactor = kFactor,
                IsSystemDefault = false
            };
            // The new entry is saved at once, then passed to BindBendingMaterials so it becomes
            // the selection and the tonnage is recalculated through SelectionChanged.
            GlobalDatabase.BendingMaterials.Add(item);
            GlobalDatabase.SaveToDisk();
            txtNewMaterialName.Text = string.Empty;
            txtNewMaterialK.Text = string.Empty;
            AddBendingMaterialOverlay.Visibility = Visibility.Collapsed;
            BindBendingMaterials(item);
        }

        /// <summary>
        /// async void because it awaits the toast; system-default materials are refused with a
        /// toast and never removed.
        /// </summary>
        private async void BtnDeleteBendingMaterial_Click(object sender, RoutedEventArgs e)
        {
            BendingMaterial selected = cmbBendingMaterial.SelectedItem as BendingMaterial;
            if (selected == null)
            {
                return;
            }
            if (selected.IsSystemDefault)
            {
                await ShowToastAsync("系统默认配置，禁止删除！");
                return;
            }
            GlobalDatabase.BendingMaterials.Remove(selected);
            // After removal the default list is re-ensured before saving, and the combo is rebound
            // with its first item selected.
            GlobalDatabase.EnsureDefaultBendingMaterials();
            GlobalDatabase.SaveToDisk();
            BindBendingMaterials();
        }

        private void CalculateBendingLimits()
        {
            // Same early return as CalculateMaterialCost for handlers fired during
            // InitializeComponent.
            if (txtRecommendedV == null || txtBendingTonnage == null || txtMinFlange == null || cmbBendingMaterial == null || txtBendingThickness == null || txtBendingLength == null)
            {
                return;
            }
            BendingMaterial material = cmbBendingMaterial.SelectedItem as BendingMaterial;
            // Zero or negative thickness or length is treated as missing input.
            if (material == null || !TryParseNumber(txtBendingThickness.Text, out double thickness) || !TryParseNumber(txtBendingLength.Text, out double length) || thickness <= 0 || length <= 0)
            {
                txtRecommendedV.Text = "系统推荐 V-- 槽宽";
                txtBendingTonnage.Text = "≥ -- 吨";
                txtMinFlange.Text = "等待注入参数链路...";
                return;
            }

            // 无推荐下模时按板厚系数估算槽宽并拍到标准宽度
            VGroove recommended = BendDeductionLibrary.RecommendGroove(thickness);
            // A library groove supplies both width and force; without one, the width is thickness
            // times DieWidthFactor snapped to a standard width, and the force comes from
            // ForcePerMeter for that width.
            double vWidth = recommended?.VWidth ?? BendDeductionLibrary.SnapToStandardWidth(thickness * BendDeductionLibrary.DieWidthFactor(thickness));
            // A non-positive width from either source resets to placeholders instead of computing
            // a tonnage.
            if (vWidth <= 0)
            {
                txtRecommendedV.Text = "系统推荐 V-- 槽宽";
                txtBendingTonnage.Text = "≥ -- 吨";
                txtMinFlange.Text = "等待注入参数链路...";
                return;
            }
            double unitForce = recommended?.F ?? BendDeductionLibrary.ForcePerMeter(thickness, vWidth);
            // Force per metre × length in metres × material factor: 10 per metre over 1500 mm with
            // factor 1.2 gives 10 × 1.5 × 1.2 = 18.0.
            double totalTonnage = unitForce * (length / 1000.0) * material.KFactor;
            string dieName = BendDeductionLibrary.DieName(vWidth);
            txtRecommendedV.Text = "系统推荐 " + dieName + " 槽宽 · " + BendDeductionLibrary.DieWidthTier(thickness);
            txtBendingTonnage.Text = "≥ " + totalTonnage.ToString("0.0", CultureInfo.InvariantCulture) + " 吨";
            txtMinFlange.Text = "💡 系统预警：按本厂机床设置标定角度扣除值";
        }

        #endregion

        // ================= 折弯扣除值查表矩阵 =================

        private void BendMatrix_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshBendMatrix();
        }

        /// <summary>
        /// Parses thickness and angle from the two combos, labels the delta column, and binds one
        /// VGrooveView per groove with the recommended one flagged; invalid input or a thickness
        /// without grooves swaps the body for the empty panel.
        /// </summary>
        private void RefreshBendMatrix()
        {
            // Called from the constructor and from SelectionChanged during load, so it waits until
            // every named element exists.
            if (icMatrixColumns == null || gridMatrixBody == null || panelMatrixEmpty == null || txtMatrixEmpty == null ||
                txtMatrixDeltaLabel == null || txtMatrixTierLegend == null || cmbMatrixThickness == null || cmbMatrixAngle == null)
            {
                return;
            }

            bool validThickness = TryParseNumber(GetComboText(cmbMatrixThickness), out double thickness) && thickness > 0;
            // The degree sign is stripped before parsing, so "90°" reads as 90; the angle has no
            // range check.
            bool validAngle = TryParseNumber(GetComboText(cmbMatrixAngle).Replace("°", string.Empty), out double angle);
            if (!validThickness || !validAngle)
            {
                ShowMatrixEmpty("等待注入板厚与角度参数...");
                return;
            }

            txtMatrixDeltaLabel.Text = "扣除 ΔL @ " + BendDeductionLibrary.AngleKey(angle) + "° (mm)";
            txtMatrixTierLegend.Text = "★ 系统推荐下模 · " + BendDeductionLibrary.DieWidthTier(thickness);

            List<VGroove> grooves = BendDeductionLibrary.GetGrooves(thickness);
            if (grooves.Count == 0)
            {
                ShowMatrixEmpty("S = " + BendDeductionLibrary.ThicknessKey(thickness) + " mm 经验数据待录入");
                return;
            }

            VGroove recommended = BendDeductionLibrary.FindRecommended(grooves, thickness);
            // The angle key is computed once and handed to every view, so all columns show
            // deductions for the same angle.
            string angleKey = BendDeductionLibrary.AngleKey(angle);
            icMatrixColumns.ItemsSource = grooves
                .Select(g => new VGrooveView(g, angleKey, g == recommended))
                .ToList();
            gridMatrixBody.Visibility = Visibility.Visible;
            panelMatrixEmpty.Visibility = Visibility.Collapsed;
        }

        // ================= 下模标定控制台 =================

        private void BtnOpenTune_Click(object sender, RoutedEventArgs e)
        {
            // Operator and note are cleared on each opening, so they never carry over to another
            // session.
            txtTuneStorePath.Text = AppPaths.BendOverrides;
            txtTuneOperator.Text = string.Empty;
            txtTuneNote.Text = string.Empty;

            // Suppression stops the thickness SelectionChanged from running BindTuneDies while
            // ItemsSource and SelectedItem are set; BindTuneDies is then called once explicitly.
            _suppressTuneEvents = true;
            cmbTuneThickness.ItemsSource = BendDeductionLibrary.ThicknessKeys;
            string currentKey = BendDeductionLibrary.ThicknessKey(CurrentMatrixThickness());
            // Opens on the matrix's current thickness when it is a library key; an unparsable
            // matrix thickness becomes 0 via CurrentMatrixThickness and so falls back to the first
            // key.
            cmbTuneThickness.SelectedItem = BendDeductionLibrary.ThicknessKeys.Contains(currentKey)
                ? currentKey
                : BendDeductionLibrary.ThicknessKeys[0];
            _suppressTuneEvents = false;

            BindTuneDies();
            TuneOverlay.Visibility = Visibility.Visible;
        }

        private double CurrentMatrixThickness()
        {
            return TryParseNumber(GetComboText(cmbMatrixThickness), out double thickness) ? thickness : 0;
        }

        private void CmbTuneThickness_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressTuneEvents)
            {
                return;
            }
            BindTuneDies();
        }

        private void CmbTuneDie_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressTuneEvents)
            {
                return;
            }
            LoadTuneRows();
        }

        // 切板厚：重建下模列表 → 自动选中推荐列 → 刷新行
        private void BindTuneDies()
        {
            // SelectedItem is a string key from ThicknessKeys; a null or unparsable one leaves the
            // die list unchanged.
            if (!TryParseNumber(cmbTuneThickness.SelectedItem as string, out double thickness))
            {
                return;
            }
            List<VGroove> grooves = BendDeductionLibrary.GetGrooves(thickness);
            VGroove recommended = BendDeductionLibrary.FindRecommended(grooves, thickness);

            // Suppressed so LoadTuneRows runs once at the end rather than for each ItemsSource or
            // SelectedItem change.
            _suppressTuneEvents = true;
            cmbTuneDie.ItemsSource = grooves.Select(g => g.VName).ToList();
            cmbTuneDie.SelectedItem = recommended?.VName;
            // With no recommended die, or a name not in the list, the first die is selected
            // instead.
            if (cmbTuneDie.SelectedItem == null && cmbTuneDie.Items.Count > 0)
            {
                cmbTuneDie.SelectedIndex = 0;
            }
            _suppressTuneEvents = false;

            LoadTuneRows();
        }

        // 按固定角度顺序生成标定行
        private void LoadTuneRows()
        {
            // Loading rows for another die cancels any tolerance confirmation and pending import,
            // so a second click only ever confirms what was shown for the current selection.
            _toleranceAcknowledged = false;
            ResetPendingImport();
            txtTuneWarning.Visibility = Visibility.Collapsed;
            btnTuneSave.Content = "保存并生效";

            string dieName = cmbTuneDie.SelectedItem as string;
            if (!TryParseNumber(cmbTuneThickness.SelectedItem as string, out double thickness) || string.IsNullOrEmpty(dieName))
            {
                _tuneRows = new List<DeductionTuneRow>();
                icTuneRows.ItemsSource = null;
                txtTuneDieStatus.Text = string.Empty;
                return;
            }

            // Factory values are the reference each row is compared with; effective values are
            // those currently in use, including any overrides.
            VGroove factory = BendDeductionLibrary.GetFactoryGroove(thickness, dieName);
            VGroove effective = BendDeductionLibrary.GetGrooves(thickness).FirstOrDefault(g => g.VName == dieName);
            // If either groove is missing, the previously bound rows stay in place.
            if (factory == null || effective == null)
            {
                return;
            }

            // Rows follow AngleSequence order and include only angles present in the factory
            // deductions.
            _tuneRows = BendDeductionLibrary.AngleSequence
                .Where(a => factory.Deductions.ContainsKey(a))
                .Select(a => new DeductionTuneRow(a, factory.Deductions[a], effective.Deductions[a], effective.IsAngleTuned(a)))
                .ToList();
            icTuneRows.ItemsSource = _tuneRows;

            int overrideCount = _tuneRows.Count(r => r.IsOverridden);
            // Zero overridden rows shows the factory-values text; otherwise the count is inserted
            // into the calibrated text.
            txtTuneDieStatus.Text = overrideCount > 0 ? $"● 本列已标定 {overrideCount} 项" : "○ 本列为出厂原值";
        }

        private void BtnTuneRestore_Click(object sender, RoutedEventArgs e)
        {
            string dieName = cmbTuneDie.SelectedItem as string;
            if (!TryParseNumber(cmbTuneThickness.SelectedItem as string, out double thickness) || string.IsNullOrEmpty(dieName))
            {
                return;
            }
            // ClearOverrides returns how many entries were dropped; when none were, nothing is
            // saved and the rows are only reloaded.
            int removed = BendOverrideStore.ClearOverrides(BendDeductionLibrary.ThicknessKey(thickness), dieName);
            if (removed == 0)
            {
                LoadTuneRows();
                return;
            }
            // On failure HandleStoreFailure calls Reload and Invalidate before rebinding, so the
            // rows are rebuilt from what the store then holds.
            if (!BendOverrideStore.Save(out string failure))
            {
                HandleStoreFailure("⛔ 恢复失败：" + failure);
                return;
            }
            LoadTuneRows();
            // Fire-and-forget toast; the discard lets this non-async handler return without
            // awaiting it.
            _ = ShowToastAsync(dieName + " 已恢复出厂值");
        }

        private void BtnTuneCancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling drops a pending import but does not touch saved overrides.
            ResetPendingImport();
            TuneOverlay.Visibility = Visibility.Collapsed;
        }

        // 改了任何录入值，之前的偏差确认作废，再保存要重新确认。
        private void TuneInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            _toleranceAcknowledged = false;
            btnTuneSave.Content = "保存并生效";
        }

        /// <summary>
        /// Save passes three gates in order: any unparsable row blocks it, then out-of-tolerance
        /// rows need a second click, then the whole column is written and persisted by one Save
        /// call.
        /// </summary>
        private void BtnTuneSave_Click(object sender, RoutedEventArgs e)
        {
            string dieName = cmbTuneDie.SelectedItem as string;
            if (!TryParseNumber(cmbTuneThickness.SelectedItem as string, out double thickness) || string.IsNullOrEmpty(dieName) || _tuneRows.Count == 0)
            {
                return;
            }

            // 第 1 层：无法解析的格式错误——拦截，绝不落盘
            List<DeductionTuneRow> invalid = _tuneRows.Where(r => !r.IsValid).ToList();
            if (invalid.Count > 0)
            {
                ShowTuneWarning("⛔ " + string.Join("、", invalid.Select(r => r.AngleLabel)) + " 填写的不是有效数值，无法保存。");
                return;
            }

            // 第 2 层：偏离出厂值 >30% 的量纲/小数点警告——双击确认
            List<DeductionTuneRow> outliers = _tuneRows.Where(r => r.IsOutOfTolerance).ToList();
            // The first click with outliers only arms the flag and relabels the button; the next
            // click, if no input changed in between, passes this gate. A value such as 18 typed
            // for a factory 1.8 is the kind of slip this catches.
            if (outliers.Count > 0 && !_toleranceAcknowledged)
            {
                _toleranceAcknowledged = true;
                btnTuneSave.Content = "确认无误，保存";
                ShowTuneWarning("⚠ " + string.Join("、", outliers.Select(r => r.AngleLabel)) +
                                " 偏离出厂值超过 30%，请确认不是小数点错位。确认无误请再次点击保存。");
                return;
            }

            // 整列提交：标定值写入，等于出厂值的项移出覆盖文件
            string thicknessKey = BendDeductionLibrary.ThicknessKey(thickness);
            string operatorName = txtTuneOperator.Text.Trim();
            string note = txtTuneNote.Text.Trim();
            // Rows equal to factory are removed rather than stored, so the overrides hold only
            // real deviations; operator and note are passed with each set value.
            foreach (DeductionTuneRow row in _tuneRows)
            {
                if (row.DiffersFromFactory)
                {
                    BendOverrideStore.SetOverride(thicknessKey, dieName, row.AngleKey, row.ParsedValue, operatorName, note);
                }
                else
                {
                    BendOverrideStore.RemoveOverride(thicknessKey, dieName, row.AngleKey);
                }
            }
            // All the SetOverride and RemoveOverride calls above are persisted by this single
            // Save; on failure the overlay stays open showing the warning.
            if (!BendOverrideStore.Save(out string failure))
            {
                HandleStoreFailure("⛔ 保存失败：" + failure);
                return;
            }

            TuneOverlay.Visibility = Visibility.Collapsed;
            _ = ShowToastAsync($"S={thicknessKey} {dieName} 标定已生效");
        }

        private void BtnTuneExport_Click(object sender, RoutedEventArgs e)
        {
            // Read before the dialog so the toast reports the count that was exported.
            int overrideCount = BendOverrideStore.OverrideCount;
            if (overrideCount == 0)
            {
                ShowTuneWarning("⛔ 本机当前全部为出厂原值，没有标定可导出。");
                return;
            }
            SaveFileDialog dialog = new SaveFileDialog
            {
                Title = "导出本机折弯标定",
                Filter = "折弯标定文件 (*.json)|*.json",
                DefaultExt = "json",
                AddExtension = true,
                FileName = $"BendOverrides_{Environment.MachineName}_{DateTime.Now:yyyyMMdd}.json"
            };
            if (dialog.ShowDialog() != true)
            {
                return;
            }
            if (!BendOverrideStore.ExportTo(dialog.FileName, out string failure))
            {
                ShowTuneWarning("⛔ 导出失败：" + failure);
                return;
            }
            txtTuneWarning.Visibility = Visibility.Collapsed;
            _ = ShowToastAsync($"已导出 {overrideCount} 项标定");
        }

        /// <summary>
        /// Two-step import: the first click parses and validates the chosen file; with no overrides
        /// on this machine it is applied at once, otherwise it is held in _pendingImport and the
        /// next click on the same button applies it. Switching die or thickness, or cancelling,
        /// drops the held file.
        /// </summary>
        private void BtnTuneImport_Click(object sender, RoutedEventArgs e)
        {
            // 第二击：覆盖导入的确认
            if (_pendingImport != null)
            {
                ApplyPendingImport();
                return;
            }

            OpenFileDialog dialog = new OpenFileDialog
            {
                Title = "导入折弯标定",
                Filter = "折弯标定文件 (*.json)|*.json|所有文件 (*.*)|*.*",
                CheckFileExists = true
            };
            if (dialog.ShowDialog() != true)
            {
                return;
            }
            // Returns null with a reason on failure; skippedCells counts entries with no matching
            // cell in this library and appears only in the confirmation text.
            BendOverrideFile file = BendOverrideStore.ParseForImport(dialog.FileName, out string failure, out int skippedCells);
            if (file == null)
            {
                ShowTuneWarning("⛔ 导入已中止：" + failure);
                return;
            }

            // Stored before the count check so ApplyPendingImport reads it on both the immediate
            // and the confirmed path.
            _pendingImport = file;
            _pendingImportPath = dialog.FileName;
            int currentCount = BendOverrideStore.OverrideCount;
            if (currentCount == 0)
            {
                ApplyPendingImport();
                return;
            }
            string skippedNote = skippedCells > 0 ? $"（其中 {skippedCells} 项本版本经验库暂无对应格子，将原样保留）" : string.Empty;
            // The label change makes the meaning of the second click visible.
            txtTuneImportLabel.Text = "确认覆盖导入";
            ShowTuneWarning($"⚠ {Path.GetFileName(_pendingImportPath)} 校验通过，待导入 {file.Deductions.Count} 项标定{skippedNote}。" +
                            $"本机现有 {currentCount} 项将被整体覆盖，旧文件自动备份为 BendOverrides.json.bak。" +
                            "确认请再次点击「确认覆盖导入」。");
        }

        private void ApplyPendingImport()
        {
            // Copied to a local first because ResetPendingImport clears the field; resetting
            // before ReplaceAll means a failed import needs a fresh file choice.
            BendOverrideFile incoming = _pendingImport;
            ResetPendingImport();
            if (incoming == null)
            {
                return;
            }
            if (!BendOverrideStore.ReplaceAll(incoming, out string failure))
            {
                HandleStoreFailure("⛔ 导入失败：" + failure);
                return;
            }
            // Rows for the current die are reloaded so imported values show immediately.
            LoadTuneRows();
            _ = ShowToastAsync($"已导入 {incoming.Deductions.Count} 项标定并生效");
        }

        private void ResetPendingImport()
        {
            _pendingImport = null;
            _pendingImportPath = null;
            if (txtTuneImportLabel != null)
            {
                txtTuneImportLabel.Text = "导入标定";
            }
        }

        private void ShowTuneWarning(string message)
        {
            txtTuneWarning.Text = message;
            txtTuneWarning.Visibility = Visibility.Visible;
        }

        // 落盘失败时重载已保存的标定并失效计算缓存
        private void HandleStoreFailure(string message)
        {
            // Reload, then Invalidate, then LoadTuneRows: the rows are rebuilt only after the
            // store and the cached calculations agree again.
            BendOverrideStore.Reload();
            BendDeductionLibrary.Invalidate();
            LoadTuneRows();
            ShowTuneWarning(message);
        }

        // 标定状态变化后刷新查表矩阵与折弯力计算
        private void OnBendLibraryChanged()
        {
            // Runs on each library change while loaded, so both the matrix and tonnage reflect new
            // overrides without user input.
            RefreshBendMatrix();
            CalculateBendingLimits();
        }

        private void ShowMatrixEmpty(string message)
        {
            // Clearing ItemsSource drops the old columns so no stale data stays bound behind the
            // empty panel.
            icMatrixColumns.ItemsSource = null;
            gridMatrixBody.Visibility = Visibility.Collapsed;
            txtMatrixEmpty.Text = message;
            panelMatrixEmpty.Visibility = Visibility.Visible;
        }

        private static string GetComboText(ComboBox box)
        {
            // Handles XAML-declared ComboBoxItem entries, whose Content holds the text, and plain
            // bound items via ToString; no selection gives an empty string, which then fails
            // parsing.
            ComboBoxItem container = box?.SelectedItem as ComboBoxItem;
            return container?.Content?.ToString() ?? box?.SelectedItem?.ToString() ?? string.Empty;
        }

        #region 原厂底层工程蓝图防守与视觉交互

        private void LoadBlueprintImage()
        {
            try
            {
                // A missing file is raised as an exception so it lands in the same catch as decode
                // or I/O errors, which all show the placeholder.
                string path = ResolveBlueprintPath();
                if (path == null)
                {
                    throw new FileNotFoundException(BlueprintFileName);
                }

                BitmapImage image = new BitmapImage();
                image.BeginInit();
                image.UriSource = new Uri(path, UriKind.Absolute);
                // OnLoad reads the whole file during EndInit so it is not kept open, and Freeze
                // makes the image shareable; one instance feeds both thumbnail and zoom view.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                image.Freeze();

                imgBlueprintThumbnail.Source = image;
                imgZoomedBlueprint.Source = image;
                panelBlueprintPlaceholder.Visibility = Visibility.Collapsed;
            }
            catch
            {
                imgBlueprintThumbnail.Source = null;
                imgZoomedBlueprint.Source = null;
                panelBlueprintPlaceholder.Visibility = Visibility.Visible;
                txtBlueprintHint.Text = "⚠ 未找到图纸文件 233.png";
            }
        }

        private static string ResolveBlueprintPath()
        {
            // Candidate order: base directory, current directory, then up to five parents of the
            // base directory; the first existing file wins, so duplicate roots are harmless.
            List<string> roots = new List<string>();
            roots.Add(AppDomain.CurrentDomain.BaseDirectory);
            roots.Add(Environment.CurrentDirectory);

            DirectoryInfo current = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            for (int i = 0; i < 5; i++)
            {
                // Stops early at the filesystem root, where Parent is null.
                if (current?.Parent == null)
                {
                    break;
                }
                current = current.Parent;
                roots.Add(current.FullName);
            }

            foreach (string root in roots)
            {
                if (string.IsNullOrWhiteSpace(root))
                {
                    continue;
                }
                string candidate = Path.Combine(root, BlueprintFileName);
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
            return null;
        }

        private void ImgBlueprintThumbnail_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Zoom opens only when an image loaded; any left click on the overlay closes it.
            if (imgZoomedBlueprint.Source == null)
            {
                return;
            }
            GridImageZoomOverlay.Visibility = Visibility.Visible;
        }

        private void GridImageZoomOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            GridImageZoomOverlay.Visibility = Visibility.Collapsed;
        }

        #endregion

        #region 试折件反推折弯系数

        private void OnReverseInputChanged(object sender, TextChangedEventArgs e)
        {
            UpdateReverseCalculation();
        }

        private void UpdateReverseCalculation()
        {
            if (txtFormedA == null || txtFormedB == null || txtFlatL == null || txtMeasuredT == null || txtRadiusR == null || txtResultBD == null || txtResultK == null || txtResultY == null)
            {
                return;
            }
            // Formed flanges A and B, flat length L, measured thickness T and inside radius R must
            // each parse and be positive.
            if (!TryParseNumber(txtFormedA.Text, out double a) || a <= 0 || !TryParseNumber(txtFormedB.Text, out double b) || b <= 0 || !TryParseNumber(txtFlatL.Text, out double l) || l <= 0 || !TryParseNumber(txtMeasuredT.Text, out double t) || t <= 0 || !TryParseNumber(txtRadiusR.Text, out double r) || r <= 0)
            {
                txtResultBD.Text = "--";
                txtResultK.Text = "--";
                txtResultY.Text = "--";
                return;
            }

            // The measured deduction is how much the two flanges exceed the flat blank.
            double measuredBD = a + b - l;
            // 1.5708 is π/2, the arc factor of a 90° bend, so k solves BD = 2(R+T) − π/2·(R +
            // k·T). Example: A = 50, B = 50, L = 96.5, T = 2, R = 2 gives BD = 3.5, (8 −
            // 3.5)/1.5708 = 2.865, minus 2 is 0.865, over 2 gives k = 0.432 and Y = 0.679.
            double k = (((2.0 * (r + t)) - measuredBD) / 1.5708 - r) / t;
            double y = k * 1.5708;
            // A k outside 0..1 is still shown, prefixed with an asterisk to flag it.
            string outOfRangeMark = (k < 0 || k > 1) ? "* " : string.Empty;
            txtResultBD.Text = measuredBD.ToString("0.00", CultureInfo.InvariantCulture);
            txtResultK.Text = outOfRangeMark + k.ToString("0.000", CultureInfo.InvariantCulture);
            txtResultY.Text = outOfRangeMark + y.ToString("0.000", CultureInfo.InvariantCulture);
        }

        #endregion

        #region 提示浮层

        /// <summary>
        /// Fade-in takes 0.3 s, the 2 s delay counts from its start, then a 0.5 s fade-out runs;
        /// most callers discard the returned task.
        /// </summary>
        private async Task ShowToastAsync(string message)
        {
            TxtToastMessage.Text = message;
            ToastOverlay.Visibility = Visibility.Visible;

            DoubleAnimation fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.3));
            ToastOverlay.BeginAnimation(OpacityProperty, fadeIn);

            await Task.Delay(2000);

            DoubleAnimation fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(0.5));
            // Collapsing on completion stops the fully transparent overlay from still catching
            // clicks.
            fadeOut.Completed += (s, ev) => ToastOverlay.Visibility = Visibility.Collapsed;
            ToastOverlay.BeginAnimation(OpacityProperty, fadeOut);
        }

        #endregion

        #region 数值解析

        /// <summary>
        /// Null or empty text fails both attempts, which callers treat as missing input.
        /// </summary>
        private static bool TryParseNumber(string text, out double value)
        {
            // The current culture is tried first, without group separators, so a comma-decimal
            // system does not read the dot of "1.5" as one; the invariant culture then parses it.
            // NumberStyles.Any there also accepts group separators and currency symbols.
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value))
            {
                return true;
            }
            return double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out value);
        }

        #endregion
    }
}
