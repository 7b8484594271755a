/*
 * Holds the user's display, layout and window settings as observable properties, so bound views
 * follow changes, and round-trips them through JSON. FromJson deserializes and then runs Clamp,
 * which pulls each checked value back into range and maps renamed classrooms. ResetToDefaults
 * restores the appearance values in place. AvatarSize is bounded by MaxAvatarSide, which is
 * derived from CardWidth and CardHeight, and their setters adjust the avatar, so the order in
 * which these three are assigned matters.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ClassMasterWPF.Models;

public class CardSettings : ObservableObject
{
    public double NameFontSize { get => _nameFontSize; set => SetProperty(ref _nameFontSize, value); }
    public double TotalScoreFontSize { get => _totalScoreFontSize; set => SetProperty(ref _totalScoreFontSize, value); }
    public double BonusFontSize { get => _bonusFontSize; set => SetProperty(ref _bonusFontSize, value); }
    public double DutyFontSize { get => _dutyFontSize; set => SetProperty(ref _dutyFontSize, value); }
    public double HonorFontSize { get => _honorFontSize; set => SetProperty(ref _honorFontSize, value); }
    public double DutyBadgeCornerRadius { get => _dutyBadgeCornerRadius; set => SetProperty(ref _dutyBadgeCornerRadius, value); }
    // 写在卡片尺寸之后，读回时才不会被 CardWidth 的 setter 重置
    [JsonPropertyOrder(1)]
    public double AvatarSize { get => _avatarSize; set => SetProperty(ref _avatarSize, Math.Clamp(value, 20, MaxAvatarSide)); }

    /// <summary>
    /// The smaller of card width minus 2 and card height minus 35, each floored at 20. The bound
    /// therefore never falls below the AvatarSize setter's minimum of 20, so Math.Clamp there never
    /// gets a min above its max. The defaults 80 × 140 give min(78, 105) = 78, the default avatar
    /// size.
    /// </summary>
    public double MaxAvatarSide => Math.Min(Math.Max(20, CardWidth - 2), Math.Max(20, CardHeight - 35));

    public double CheckBoxSize { get => _checkBoxSize; set => SetProperty(ref _checkBoxSize, value); }
    public double InitialFontSize { get => _initialFontSize; set => SetProperty(ref _initialFontSize, value); }
    /// <summary>
    /// Any actual width change snaps the avatar to the new maximum, enlarging it as well as
    /// shrinking it: width 120 with height 140 gives min(118, 105) = 105. SetProperty returns false
    /// for an unchanged value, so reassigning the same width leaves AvatarSize alone.
    /// </summary>
    public double CardWidth { get => _cardWidth; set { if (SetProperty(ref _cardWidth, value)) { AvatarSize = MaxAvatarSide; OnPropertyChanged(nameof(MaxAvatarSide)); } } }
    /// <summary>
    /// A height change only shrinks an avatar that no longer fits and never enlarges it: height 90
    /// with width 80 gives min(78, 55) = 55, so an avatar of 78 drops to 55.
    /// </summary>
    public double CardHeight { get => _cardHeight; set { if (SetProperty(ref _cardHeight, value)) { if (AvatarSize > MaxAvatarSide) AvatarSize = MaxAvatarSide; OnPropertyChanged(nameof(MaxAvatarSide)); } } }
    public double DialogAvatarSize { get => _dialogAvatarSize; set => SetProperty(ref _dialogAvatarSize, value); }
    public double DialogNameFontSize { get => _dialogNameFontSize; set => SetProperty(ref _dialogNameFontSize, value); }
    public double DialogTotalScoreFontSize { get => _dialogTotalScoreFontSize; set => SetProperty(ref _dialogTotalScoreFontSize, value); }
    public double DialogRuleFontSize { get => _dialogRuleFontSize; set => SetProperty(ref _dialogRuleFontSize, value); }
    public double DialogRecordFontSize { get => _dialogRecordFontSize; set => SetProperty(ref _dialogRecordFontSize, value); }
    public Dictionary<string, string> RoomColors { get; set; } = RoomCatalog.CloneDefaults(RoomCatalog.DefaultColors);
    public Dictionary<string, string> RoomFontColors { get; set; } = RoomCatalog.CloneDefaults(RoomCatalog.DefaultFontColors);

    /// <summary>课卡之间的间距（像素）。</summary>
    public double CardGap { get => _cardGap; set => SetProperty(ref _cardGap, value); }

    /// <summary>
    /// A null, such as a JSON null, falls back to a fixed value instead of being stored; the other
    /// string settings below handle null the same way.
    /// </summary>
    public string NoticeBackground { get => _noticeBackground; set => SetProperty(ref _noticeBackground, value ?? "#E8202020"); }
    public string NoticeForeground { get => _noticeForeground; set => SetProperty(ref _noticeForeground, value ?? "#FFFFFF"); }
    public double NoticeFontSize { get => _noticeFontSize; set => SetProperty(ref _noticeFontSize, value); }
    public double NoticeDuration { get => _noticeDuration; set => SetProperty(ref _noticeDuration, value); }
    public bool NoticeSoundEnabled { get => _noticeSoundEnabled; set => SetProperty(ref _noticeSoundEnabled, value); }

    public double SeatButtonWidth { get => _seatButtonWidth; set => SetProperty(ref _seatButtonWidth, value); }
    public double SeatButtonHeight { get => _seatButtonHeight; set => SetProperty(ref _seatButtonHeight, value); }
    public double SeatNameFontSize { get => _seatNameFontSize; set => SetProperty(ref _seatNameFontSize, value); }
    public double SeatLabelFontSize { get => _seatLabelFontSize; set => SetProperty(ref _seatLabelFontSize, value); }
    public string PreferredClassroom { get => _preferredClassroom; set => SetProperty(ref _preferredClassroom, value ?? ""); }
    public double SeatCheckBoxSize { get => _seatCheckBoxSize; set { if (SetProperty(ref _seatCheckBoxSize, value)) OnPropertyChanged(nameof(SeatCheckBoxScale)); } }
    /// <summary>
    /// Scale relative to a 16-pixel box, floored at 0.5: 16 gives 1.0, 24 gives 1.5, and 6 would
    /// give 0.375 but yields 0.5. It has no setter and is refreshed by the notification raised from
    /// SeatCheckBoxSize.
    /// </summary>
    public double SeatCheckBoxScale => Math.Max(0.5, _seatCheckBoxSize / 16.0);
    public double SeatDutyFontSize { get => _seatDutyFontSize; set => SetProperty(ref _seatDutyFontSize, value); }
    public string SeatCheckedColor { get => _seatCheckedColor; set => SetProperty(ref _seatCheckedColor, value ?? "#FF5252"); }

    public bool ShowSeatCheckBox { get => _showSeatCheckBox; set => SetProperty(ref _showSeatCheckBox, value); }
    public bool ShowSeatDuty { get => _showSeatDuty; set => SetProperty(ref _showSeatDuty, value); }
    public bool ShowSeatLabel { get => _showSeatLabel; set => SetProperty(ref _showSeatLabel, value); }

    public bool AvoidLastSeatLayout { get => _avoidLastSeatLayout; set => SetProperty(ref _avoidLastSeatLayout, value); }
    public bool AvoidLastRandomPick { get => _avoidLastRandomPick; set => SetProperty(ref _avoidLastRandomPick, value); }

    /// <summary>
    /// These sizes are plain auto-properties with no change notification. Clamp gives only the two
    /// window sizes lower bounds and leaves the column width dictionaries as loaded.
    /// </summary>
    public Dictionary<string, double> StudentRecordsColumnWidths { get; set; } = new();
    public double StudentRecordsWindowWidth { get; set; } = 700;
    public double StudentRecordsWindowHeight { get; set; } = 560;
    public Dictionary<string, double> HistoryColumnWidths { get; set; } = new();

    public double MainWindowWidth { get; set; } = 1400;
    public double MainWindowHeight { get; set; } = 800;
    private bool _mainWindowTopmost = true;
    public bool MainWindowTopmost { get => _mainWindowTopmost; set => SetProperty(ref _mainWindowTopmost, value); }

    // 浮动图标的保存位置
    public bool HasFloatingIconPos { get; set; }
    /// <summary>
    /// Read back only when HasFloatingIconPos is set; Clamp leaves these three untouched.
    /// </summary>
    public double FloatingIconX { get; set; }
    public double FloatingIconY { get; set; }

    // 默认值
    private double _nameFontSize = 13;
    /// <summary>
    /// These initializers give a new or deserialized instance its defaults before any JSON value is
    /// applied. ResetToDefaults repeats the numbers literally, so a changed default must be updated
    /// in both places.
    /// </summary>
    private double _totalScoreFontSize = 16;
    private double _bonusFontSize = 9;
    private double _dutyFontSize = 9;
    private double _honorFontSize = 11;
    private double _dutyBadgeCornerRadius = 14;
    private double _avatarSize = 78;
    private double _checkBoxSize = 13;
    private double _initialFontSize = 24;
    private double _cardWidth = 80;
    private double _cardHeight = 140;
    private double _dialogAvatarSize = 64;
    private double _dialogNameFontSize = 20;
    private double _dialogTotalScoreFontSize = 16;
    private double _dialogRuleFontSize = 12;
    private double _dialogRecordFontSize = 12;
    private string _noticeBackground = "#E8202020";
    private string _noticeForeground = "#FFFFFF";
    private double _noticeFontSize = 28;
    private double _noticeDuration = 3;
    private bool _noticeSoundEnabled = true;
    private double _seatButtonWidth = 100;
    private double _seatButtonHeight = 60;
    private double _seatNameFontSize = 28;
    private double _seatLabelFontSize = 10;
    private string _preferredClassroom = "";
    private double _seatCheckBoxSize = 16;
    private double _seatDutyFontSize = 9;
    private string _seatCheckedColor = "#FF5252";
    private double _cardGap = 2;
    private bool _showSeatCheckBox = true;
    private bool _showSeatDuty = true;
    private bool _showSeatLabel = true;
    private bool _avoidLastSeatLayout;
    private bool _avoidLastRandomPick;

    /// <summary>
    /// Assigns through the setters, so each changed value notifies bound views. Room colours,
    /// window sizes, column widths, the topmost flag and the floating icon position are left as
    /// they are.
    /// </summary>
    public void ResetToDefaults()
    {
        NameFontSize = 13;
        TotalScoreFontSize = 16;
        BonusFontSize = 9;
        DutyFontSize = 9;
        HonorFontSize = 11;
        DutyBadgeCornerRadius = 14;
        // 卡片尺寸不变时 setter 不会重算 AvatarSize，所以在尺寸之后单独恢复
        CardWidth = 80;
        CheckBoxSize = 13;
        InitialFontSize = 24;
        // Height is restored after width, so the width setter's avatar recompute used the old
        // height. The next assignment sets the avatar against the final 80 × 140 card, which gives
        // 78.
        CardHeight = 140;
        AvatarSize = MaxAvatarSide;
        DialogAvatarSize = 64;
        DialogNameFontSize = 20;
        DialogTotalScoreFontSize = 16;
        DialogRuleFontSize = 12;
        DialogRecordFontSize = 12;
        NoticeBackground = "#E8202020";
        NoticeForeground = "#FFFFFF";
        NoticeFontSize = 28;
        NoticeDuration = 3;
        NoticeSoundEnabled = true;
        SeatButtonWidth = 100;
        SeatButtonHeight = 60;
        SeatNameFontSize = 28;
        SeatLabelFontSize = 10;
        SeatCheckBoxSize = 16;
        SeatDutyFontSize = 9;
        SeatCheckedColor = "#FF5252";
        PreferredClassroom = "";
        ShowSeatCheckBox = true;
        ShowSeatDuty = true;
        ShowSeatLabel = true;
        AvoidLastSeatLayout = false;
        AvoidLastRandomPick = false;
        CardGap = 2;
    }

    /// <summary>
    /// Uses default options apart from indentation, so properties are written under their C# names
    /// and FromJson reads them back with the same defaults. Getter-only values such as
    /// MaxAvatarSide are written too but are ignored on reading.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });

    /// <summary>
    /// Blank input and a JSON null both give a default instance. Otherwise, missing properties keep
    /// their initializer values and the result goes through Clamp. Malformed JSON is not caught
    /// here, so the JsonException reaches the caller.
    /// </summary>
    public static CardSettings FromJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new();
        var settings = JsonSerializer.Deserialize<CardSettings>(json) ?? new();
        settings.Clamp();
        return settings;
    }

    /// <summary>
    /// Assigns through the setters, so corrected values raise notifications. Card, dialog, seat and
    /// notice values are pinned to the nearest bound; for example, a saved NameFontSize of 40
    /// becomes 24. A stored classroom that is a key in RoomCatalog.Renames is replaced by its
    /// mapped name.
    /// </summary>
    public void Clamp()
    {
        RoomCatalog.NormalizeRoomDict(RoomColors, RoomCatalog.DefaultColors);
        RoomCatalog.NormalizeRoomDict(RoomFontColors, RoomCatalog.DefaultFontColors);
        if (!string.IsNullOrEmpty(PreferredClassroom) && RoomCatalog.Renames.TryGetValue(PreferredClassroom, out var newName))
            PreferredClassroom = newName;

        // 卡片字体与尺寸
        NameFontSize = Math.Clamp(NameFontSize, 8, 24);
        TotalScoreFontSize = Math.Clamp(TotalScoreFontSize, 10, 32);
        BonusFontSize = Math.Clamp(BonusFontSize, 6, 18);
        DutyFontSize = Math.Clamp(DutyFontSize, 6, 24);
        HonorFontSize = Math.Clamp(HonorFontSize, 6, 24);
        DutyBadgeCornerRadius = Math.Clamp(DutyBadgeCornerRadius, 0, 30);
        // A width change here also resets the avatar to the new maximum: a saved width of 50
        // becomes 60, and with height 140 the avatar becomes min(58, 105) = 58.
        CardWidth = Math.Clamp(CardWidth, 60, 300);
        CardHeight = Math.Clamp(CardHeight, 80, 400);
        // AvatarSize 依赖 CardWidth/CardHeight 计算上限，必须在它们之后 Clamp
        AvatarSize = Math.Clamp(AvatarSize, 20, MaxAvatarSide);
        CheckBoxSize = Math.Clamp(CheckBoxSize, 8, 24);
        InitialFontSize = Math.Clamp(InitialFontSize, 12, 48);

        // 弹窗字体
        DialogAvatarSize = Math.Clamp(DialogAvatarSize, 32, 160);
        DialogNameFontSize = Math.Clamp(DialogNameFontSize, 12, 32);
        DialogTotalScoreFontSize = Math.Clamp(DialogTotalScoreFontSize, 10, 28);
        DialogRuleFontSize = Math.Clamp(DialogRuleFontSize, 8, 22);
        DialogRecordFontSize = Math.Clamp(DialogRecordFontSize, 8, 22);

        // 座位
        SeatButtonWidth = Math.Clamp(SeatButtonWidth, 50, 150);
        SeatButtonHeight = Math.Clamp(SeatButtonHeight, 36, 100);
        SeatNameFontSize = Math.Clamp(SeatNameFontSize, 8, 30);
        SeatLabelFontSize = Math.Clamp(SeatLabelFontSize, 6, 16);
        SeatCheckBoxSize = Math.Clamp(SeatCheckBoxSize, 10, 30);
        SeatDutyFontSize = Math.Clamp(SeatDutyFontSize, 6, 20);

        // 公告
        NoticeFontSize = Math.Clamp(NoticeFontSize, 12, 60);
        NoticeDuration = Math.Clamp(NoticeDuration, 1, 15);

        // 主窗口尺寸：过小时恢复默认值，并限制上限
        if (MainWindowWidth < 1100) MainWindowWidth = 1400;
        if (MainWindowHeight < 640) MainWindowHeight = 800;
        MainWindowWidth = Math.Min(MainWindowWidth, 4000);
        MainWindowHeight = Math.Min(MainWindowHeight, 4000);

        // 间距
        CardGap = Math.Clamp(CardGap, 0, 20);

        // 学生记录窗口尺寸（记住用户最后调整的大小）
        if (StudentRecordsWindowWidth < 400) StudentRecordsWindowWidth = 700;
        // The student records window has only these lower limits and no upper cap.
        if (StudentRecordsWindowHeight < 300) StudentRecordsWindowHeight = 560;
    }
}
