/*
 * Wraps a Student model for WPF binding and computes name, status, score, honor and birthday
 * values from the model each time they are read. Name and ClassName write through to the model and
 * raise change notifications. Status and score values are derived, so after the model's status or
 * records change elsewhere, callers must invoke RefreshStatus or RefreshScores before bound views
 * update. Focus state lives in FocusStore, keyed by the model Id, while selection, avatar, rank
 * and sign-in dimming are view-only toolkit-generated properties.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ClassMasterWPF.Models;
using ClassMasterWPF.Services;
using ClassMasterWPF.Views;

namespace ClassMasterWPF.ViewModels
{
    public partial class StudentViewModel : ObservableObject
    {
        public Student Model { get; }

        public StudentViewModel(Student model)
        {
            Model = model;
        }

        public string Name
        {
            get => Model.Name;
            set
            {
                // Notifies only on a real change, so assigning the current value raises no
                // PropertyChanged.
                if (Model.Name != value)
                {
                    Model.Name = value;
                    OnPropertyChanged(nameof(Name));
                }
            }
        }

        public string ClassName
        {
            get => Model.ClassName;
            set
            {
                if (Model.ClassName != value)
                {
                    Model.ClassName = value;
                    OnPropertyChanged(nameof(ClassName));
                }
            }
        }

        public string Gender => Model.Gender;
        public string Duty => Model.ClassRoles;
        public bool HasDuty => !string.IsNullOrEmpty(Model.ClassRoles);
        public string Initial
        {
            // The getter returns the first character of Name, or "?" when Name is empty; the
            // setter discards the assigned value and only makes bindings reread this.
            get => !string.IsNullOrEmpty(Name) ? Name.Substring(0, 1) : "?";
            set => OnPropertyChanged(nameof(Initial));
        }

        // ---------- 请假 / 休学 / 入伍 状态 ----------
        /// <summary>状态：normal 在读 / leave 请假 / suspend 休学 / enlisted 入伍。</summary>
        public string Status
        {
            // A null or empty model status counts as "normal", so every status switch below always
            // sees a non-empty value.
            get => string.IsNullOrEmpty(Model.Status) ? "normal" : Model.Status;
        }

        /// <summary>是否在正常上课</summary>
        public bool IsNormal => Status == "normal";
        /// <summary>是否处于"非在读"状态（休学/入伍/请假均算）</summary>
        public bool IsInactive => !IsNormal;

        /// <summary>状态徽章文字（请假 / 休学 / 入伍）</summary>
        public string StatusLabel => Status switch
        {
            "leave" => "请假",
            "suspend" => "休学",
            "enlisted" => "入伍",
            _ => ""
        };

        /// <summary>状态徽章颜色</summary>
        public string StatusBackground => Status switch
        {
            "leave" => "#FFFF9800",     // 橙
            "suspend" => "#FF607D8B",   // 灰蓝
            "enlisted" => "#FF2E7D32",  // 墨绿
            _ => "Transparent"
        };

        /// <summary>非在读卡片的寡淡程度</summary>
        public double CardOpacity => IsInactive ? 0.55 : 1.0;

        // ---------- 请假剩余时间 ----------
        /// <summary>请假剩余时长；未请假返回 null。</summary>
        public TimeSpan? LeaveLeft
        {
            get
            {
                var until = Model.StatusUntilTime;
                // Returns null when the student is not on leave or the leave has no end time.
                if (Status != "leave" || until == null) return null;
                var left = until.Value - DateTime.Now;
                // Clamps to zero once the end time has passed, so an overdue leave never reports a
                // negative span.
                return left > TimeSpan.Zero ? left : TimeSpan.Zero;
            }
        }

        /// <summary>请假剩余时长的友好文本（如"1 小时 30 分"）。</summary>
        public string StatusRemaining
        {
            get
            {
                var left = LeaveLeft;
                // Returning empty for a zero span makes StatusTip fall back to its "about to
                // restore" text.
                if (left == null || left == TimeSpan.Zero) return "";
                // TotalHours is truncated to whole hours: 90 minutes left gives "1 小时 30 分", and
                // 20 seconds left gives h=0, m=0, which Math.Max turns into "1 分钟".
                var h = (int)left.Value.TotalHours;
                var m = left.Value.Minutes;
                return h >= 1 ? $"{h} 小时 {m} 分" : $"{Math.Max(1, m)} 分钟";
            }
        }

        /// <summary>状态的 ToolTip 文本；请假时展示剩余时间。</summary>
        public string StatusTip =>
            Status switch
            {
                "leave" => !string.IsNullOrEmpty(StatusRemaining)
                    ? $"请假中，剩余 {StatusRemaining}，到期自动恢复在读（也可右键手动恢复）"
                    : "请假中，即将自动恢复在读",
                "suspend" => "休学中：不参与排座、全体加减分与随机抽选",
                "enlisted" => "入伍中：不参与排座、全体加减分与随机抽选",
                _ => ""
            };

        /// <summary>通知 XAML 重新读取状态相关绑定（改 Model 之后调用）。</summary>
        public void RefreshStatus()
        {
            // LeaveLeft reads DateTime.Now, so the remaining-time text on screen changes only when
            // these notifications are raised.
            OnPropertyChanged(nameof(Status));
            OnPropertyChanged(nameof(IsNormal));
            OnPropertyChanged(nameof(IsInactive));
            OnPropertyChanged(nameof(StatusLabel));
            OnPropertyChanged(nameof(StatusBackground));
            OnPropertyChanged(nameof(CardOpacity));
            OnPropertyChanged(nameof(LeaveLeft));
            OnPropertyChanged(nameof(StatusRemaining));
            OnPropertyChanged(nameof(StatusTip));
        }
        /// <summary>
        /// With records of +3, +2 and -1, TotalScore is 4, BonusScore is 5 and PenaltyScore is -1;
        /// PenaltyScore is therefore always zero or negative.
        /// </summary>
        public int TotalScore => Model.Records.Sum(r => r.Score);
        public int BonusScore => Model.Records.Where(r => r.Score > 0).Sum(r => r.Score);
        public int PenaltyScore => Model.Records.Where(r => r.Score < 0).Sum(r => r.Score);

        // 荣誉分（太阳/月亮/星星）：纯纪念，与 TotalScore 完全无关
        public int HonorScore => Model.HonorScore;
        /// <summary>
        /// Badge text and the HasHonor flag both come from the sun, moon and star counts through
        /// HonorBadges.
        /// </summary>
        public string HonorBadgeText => HonorBadges.ToText(Model.HonorSun, Model.HonorMoon, Model.HonorStar);
        public bool HasHonor => HonorBadges.HasAny(Model.HonorSun, Model.HonorMoon, Model.HonorStar);
        public string HonorTip
        {
            get
            {
                if (!HasHonor) return "暂无荣誉";
                return $"荣誉分 {HonorScore} 分（{Model.HonorSun} 太阳 {Model.HonorMoon} 月亮 {Model.HonorStar} 星星）\n与课堂加减分无关，不计入总分/排名";
            }
        }

        /// <summary>
        /// IsBirthday is notified here as well, because it depends on the current date.
        /// </summary>
        public void RefreshScores()
        {
            OnPropertyChanged(nameof(TotalScore));
            OnPropertyChanged(nameof(BonusScore));
            OnPropertyChanged(nameof(PenaltyScore));
            OnPropertyChanged(nameof(IsBirthday));
        }

        public bool IsBirthday
        {
            get
            {
                try
                {
                    // 身份证 7~14 位是出生日期 YYYYMMDD → 取 MMDD
                    if (string.IsNullOrEmpty(Model.IdNumber) || Model.IdNumber.Length < 14) return false;
                    // The length check keeps Substring(10, 4) in range. Those four characters are
                    // the month and day of the birth date, so a birth date ending in 0512 matches
                    // only on 12 May. Any exception yields false.
                    return Model.IdNumber.Substring(10, 4) == DateTime.Now.ToString("MMdd");
                }
                catch { return false; }
            }
        }

        public char FirstLetter => ClassMasterWPF.Helpers.PinyinHelper.GetFirstLetter(Name);

        // 关注：读写走 FocusStore
        public bool IsFocus
        {
            // Focus is stored outside the Student model in FocusStore, keyed by Model.Id. The
            // setter writes and notifies only when the stored value differs.
            get => ClassMasterWPF.Models.FocusStore.IsFocused(Model.Id);
            set
            {
                if (ClassMasterWPF.Models.FocusStore.IsFocused(Model.Id) == value) return;
                ClassMasterWPF.Models.FocusStore.SetFocused(Model.Id, value);
                OnPropertyChanged(nameof(IsFocus));
            }
        }

        // 已选中：不改动 Student 模型
        [ObservableProperty]
        private bool isSelected;

        /// <summary>
        /// Null means no avatar image has been assigned.
        /// </summary>
        [ObservableProperty]
        private ImageSource? avatarImage;

        [ObservableProperty]
        private int rank;

        /// <summary>课堂签到「纯模式」下是否调暗（已签到 / 请假 / 不在名单）。</summary>
        [ObservableProperty]
        private bool signinDimmed;
    }
}
