/*
 * Holds one seat cell's grid position, grouping flags and assigned student data for binding in a
 * seat view. Fields marked ObservableProperty get generated properties that raise change
 * notifications. Row, Col, GroupStart, GroupEnd, LowPriority and Exists are plain properties, so
 * later changes to them are not pushed to bindings.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ClassMasterWPF.ViewModels
{
    /// <summary>
    /// 座位项 - 对应Vue的seatCell
    /// 使用CommunityToolkit.Mvvm的ObservableObject
    /// </summary>
    public partial class SeatItem : ObservableObject
    {
        /// <summary>
        /// Zero-based indices; Label adds one to each, so Row 0 and Col 2 show as 1排3座.
        /// </summary>
        public int Row { get; set; }
        public int Col { get; set; }

        // 分组装饰只标「用户在 RoomLayout.Groups 中显式声明的边界」, 中间列不再无条件插入
        // GroupStart => 这一列是分组起始 (即两侧有分隔线/空白)
        // GroupEnd   => 这一列是分组结束
        public bool GroupStart { get; set; }
        public bool GroupEnd { get; set; }

        /// <summary>
        /// 仅当 true 时座位模板在左侧留出过道（SeatArrangementWindow.xaml 的 DataTrigger）。
        /// 与 <see cref="GroupStart"/> 分开，保证分组装饰与教室水印的职责独立。
        /// </summary>
        [ObservableProperty]
        private bool displayGroupStart;
        
        [ObservableProperty]
        private string studentId = "";

        [ObservableProperty]
        private string studentName = "";

        [ObservableProperty]
        private string studentClass = "";

        [ObservableProperty]
        private string seatBackground = "";

        [ObservableProperty]
        private bool isSelected;

        [ObservableProperty]
        private string studentRole = "";

        [ObservableProperty]
        private bool isChecked;

        [ObservableProperty]
        private bool isFocus;

        [ObservableProperty]
        private bool signinDimmed;

        // 用户在座位上划定的匹配优先级: 低优先级座位只有在「其他座位都装满了」才会被用上.
        //           用在那种面积够大但座位配备稀疏的公共教室(小部分座位有仪器、电脑配得很稀, 其余都是闲椅, 也得坐满).
        public bool LowPriority { get; set; }

        /// <summary>保存座位时填写的学号是否在学生库中存在.</summary>
        public bool Exists { get; set; } = true;

        // 座位格 ToolTip: 说明低优先级座位何时会被使用.
        public string? SeatTip => LowPriority ? $"{Label}（低优先级：其他座位排满后才会使用）" : null;

        // UI辅助属性
        public string Label => $"{Row + 1}排{Col + 1}座";
        /// <summary>
        /// Emptiness depends only on the id, so a seat with a name but an empty id still counts as
        /// empty.
        /// </summary>
        public bool IsEmpty => string.IsNullOrEmpty(StudentId);
        
        /// <summary>
        /// IsEmpty is computed and raises nothing itself, so this hook from the generated StudentId
        /// setter re-announces it; without it, bindings to IsEmpty would keep the stale value.
        /// </summary>
        partial void OnStudentIdChanged(string value)
        {
            OnPropertyChanged(nameof(IsEmpty));
        }
    }
}
