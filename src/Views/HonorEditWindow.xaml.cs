/*
 * Creates or edits one Honor. The constructor copies the model's text fields, date and image keys
 * into the controls and into _keys. On Loaded it fetches HonorMeta, fills the level and grade
 * combos, selects the stored keys, shows the score and loads the thumbnails. The selection has to
 * come after the metadata, because SelectByKey needs the combos' ItemsSource. Picking or clearing
 * an image changes only _keys. Save copies every field and key into _model, then creates or
 * updates the honor depending on _isNew.
 */
using System.Windows;
using System.Windows.Controls;
using ClassMasterWPF.Models;
using ClassMasterWPF.Services;
using Microsoft.Win32;

namespace ClassMasterWPF.Views;

/// <summary>
/// 荣誉的新增 / 编辑。
/// 级别、荣誉等级的选项与分值来自服务器的 HonorMeta——级别 × 等级的相乘规则在那一侧，
/// 这里只负责把它算出来给人看。三张图各自上传后挂到荣誉上。
/// </summary>
public partial class HonorEditWindow : Window
{
    private readonly string _studentId;
    private readonly Honor _model;
    private readonly bool _isNew;
    /// <summary>
    /// Stays null if fetching the metadata fails, and while it is null the preview shows only the
    /// prompt.
    /// </summary>
    private HonorMeta? _meta;

    /// <summary>已挂上去的图片密钥（可能是还没保存的——上传完马上在这里体现）</summary>
    private readonly Dictionary<HonorService.Slot, string> _keys = new();

    public HonorEditWindow(string studentId, Honor? existing)
    {
        InitializeComponent();
        _studentId = studentId;
        _isNew = existing == null;
        // A new honor gets its GUID here, so uploads can reference _model.Id before the honor is
        // first saved.
        _model = existing ?? new Honor { StudentId = studentId, Id = Guid.NewGuid().ToString() };
        Title = _isNew ? "新增荣誉" : "编辑荣誉";

        _loading = true;
        TitleBox.Text = _model.Title;
        IssuerBox.Text = _model.Issuer;
        CertNoBox.Text = _model.CertNo;
        NoteBox.Text = _model.Note;
        // An unparsable date leaves the picker empty, and Save then writes back "".
        if (!string.IsNullOrEmpty(_model.AwardedDate) && DateTime.TryParse(_model.AwardedDate, out var d))
            AwardedPicker.SelectedDate = d;

        // A null key is stored as "" so every slot has an entry and Save's dictionary indexing
        // cannot miss.
        _keys[HonorService.Slot.Entry] = _model.ImageEntry ?? "";
        _keys[HonorService.Slot.Cert] = _model.ImageCert ?? "";
        _keys[HonorService.Slot.Hold] = _model.ImageHold ?? "";
        _loading = false;

        Loaded += async (_, _) =>
        {
            await LoadMetaAsync();
            // This suppresses a preview update after each of the two selections; a single update
            // follows once both are set.
            _loading = true;
            SelectByKey(LevelBox, _model.Level);
            SelectByKey(GradeBox, _model.Grade);
            _loading = false;
            UpdateScorePreview();
            await LoadThumbsAsync();
        };
    }

    private async Task LoadMetaAsync()
    {
        try
        {
            _meta = await ApiService.GetHonorsMetaAsync();
            LevelBox.ItemsSource = _meta.Levels;
            GradeBox.ItemsSource = _meta.Grades;
            LevelBox.DisplayMemberPath = "Label";
            GradeBox.DisplayMemberPath = "Label";
        }
        catch (Exception ex)
        {
            StatusText.Text = "分值表加载失败：" + ex.Message;
            // Without the metadata there are no level or grade options, so saving is disabled.
            SaveButton.IsEnabled = false;
        }
    }

    private static void SelectByKey(ComboBox cb, string key)
    {
        // Returns without change if the options never loaded. A key with no match selects null,
        // which clears the combo.
        if (cb.ItemsSource is not IEnumerable<HonorOption> opts) return;
        cb.SelectedItem = opts.FirstOrDefault(o => o.Key == key);
    }

    private bool _loading;

    private void LevelGrade_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        UpdateScorePreview();
    }

    /// <summary>
    /// 得分公示：「级别 · 等级 = 分值」，下一行摊开「(级别权重) × (等级权重)」。
    /// 这行只是把规则摊开显示，真正落库的是服务器那一侧独立算出来的数。
    /// </summary>
    private void UpdateScorePreview()
    {
        var lv = (LevelBox.SelectedItem as HonorOption)?.Key ?? "";
        var gd = (GradeBox.SelectedItem as HonorOption)?.Key ?? "";
        // Either key missing, or no metadata, shows the prompt instead of a score.
        if (_meta == null || string.IsNullOrEmpty(lv) || string.IsNullOrEmpty(gd))
        {
            ScoreText.Text = "请选择级别与等级，这里会显示分值";
            return;
        }

        // The total comes from _meta.Score, while the second line shows the two raw weights; for
        // example, weights 3 and 2 display "(3 × 2)".
        var total = _meta.Score(lv, gd);
        var levelW = _meta.Levels.First(o => o.Key == lv).Weight;
        var gradeW = _meta.Grades.First(o => o.Key == gd).Weight;
        ScoreText.Text = $"{_meta.LabelOfLevel(lv)} · {_meta.LabelOfGrade(gd)}　=　{total} 分" +
                         $"\n（{levelW} × {gradeW}）";
    }

    /// <summary>
    /// Any tag other than "entry" or "cert", including null, maps to the Hold slot.
    /// </summary>
    private static HonorService.Slot SlotOf(object? tag) => tag?.ToString() switch
    {
        "entry" => HonorService.Slot.Entry,
        "cert" => HonorService.Slot.Cert,
        _ => HonorService.Slot.Hold
    };

    private Image ImageOf(HonorService.Slot slot) => slot switch
    {
        HonorService.Slot.Entry => EntryImage,
        HonorService.Slot.Cert => CertImage,
        _ => HoldImage
    };

    private async void PickImage_Click(object sender, RoutedEventArgs e)
    {
        var slot = SlotOf((sender as FrameworkElement)?.Tag);
        var dialog = new OpenFileDialog
        {
            Title = "选择" + HonorService.SlotLabel(slot),
            Filter = "图片文件|*.jpg;*.jpeg;*.png;*.bmp|所有文件|*.*"
        };
        // Cancelling the dialog leaves the status and the slot unchanged.
        if (dialog.ShowDialog() != true) return;

        StatusText.Text = "正在压缩并上传…";
        try
        {
            // 上传 + 压缩都在服务里做；拿到的密钥挂到对应图位上
            var key = await HonorService.UploadAsync(_studentId, _model.Id, slot, dialog.FileName);
            // Only _keys records the new key; _model keeps its old image key until Save.
            _keys[slot] = key;
            StatusText.Text = $"{HonorService.SlotLabel(slot)} 上传成功（已压缩到 2MB 以内）";
            await LoadThumbAsync(slot);
        }
        catch (Exception ex)
        {
            StatusText.Text = "";
            MessageBox.Show(ex.Message, "上传失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ClearImage_Click(object sender, RoutedEventArgs e)
    {
        var slot = SlotOf((sender as FrameworkElement)?.Tag);
        // An empty key means no image. As the status text says, this takes effect only on save.
        _keys[slot] = "";
        ImageOf(slot).Source = null;
        StatusText.Text = $"{HonorService.SlotLabel(slot)} 已清除（保存后生效）";
    }

    // 三张图按各自的密钥加载缩略图
    private async Task LoadThumbsAsync()
    {
        // Slots load one after another, in the order AllSlots gives.
        foreach (var s in HonorService.AllSlots)
            await LoadThumbAsync(s);
    }
    private async Task LoadThumbAsync(HonorService.Slot slot)
    {
        var key = _keys.TryGetValue(slot, out var v) ? v : "";
        if (string.IsNullOrEmpty(key)) { ImageOf(slot).Source = null; return; }
        var img = await HonorService.LoadAsync(key);
        // A null result leaves the current thumbnail in place.
        if (img != null) ImageOf(slot).Source = img;
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var title = TitleBox.Text.Trim();
            if (string.IsNullOrEmpty(title)) { MessageBox.Show("请填写荣誉名称", "提示"); TitleBox.Focus(); return; }
            var lv = (LevelBox.SelectedItem as HonorOption)?.Key ?? "";
            var gd = (GradeBox.SelectedItem as HonorOption)?.Key ?? "";
            if (string.IsNullOrEmpty(lv) || string.IsNullOrEmpty(gd))
            {
                MessageBox.Show("请选择荣誉的级别与等级（得分由这两项相乘得出）", "提示");
                return;
            }

            _model.Title = title;
            _model.Level = lv;
            _model.Grade = gd;
            // The date is stored as yyyy-MM-dd, or "" when none is picked.
            _model.AwardedDate = AwardedPicker.SelectedDate?.ToString("yyyy-MM-dd") ?? "";
            _model.Issuer = IssuerBox.Text.Trim();
            _model.CertNo = CertNoBox.Text.Trim();
            _model.Note = NoteBox.Text.Trim();
            _model.ImageEntry = _keys[HonorService.Slot.Entry];
            _model.ImageCert = _keys[HonorService.Slot.Cert];
            _model.ImageHold = _keys[HonorService.Slot.Hold];

            // The button is disabled during the request and re-enabled only on failure; on
            // success, setting DialogResult closes the window.
            SaveButton.IsEnabled = false;
            StatusText.Text = "正在保存…";
            // 分值不由这里传——服务器按规则重新算
            var saved = _isNew
                ? await ApiService.CreateHonorAsync(_model)
                : await ApiService.UpdateHonorAsync(_model);

            StatusText.Text = "已保存（" + saved.Summary + "）";
            DialogResult = true;
        }
        catch (Exception ex)
        {
            SaveButton.IsEnabled = true;
            StatusText.Text = "";
            MessageBox.Show(ex.Message, "保存失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
