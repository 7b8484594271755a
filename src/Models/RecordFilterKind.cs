using System.Text.Json;
using System.Text.Json.Serialization;

namespace ClassMasterWPF.Models;

/// <summary>状态页筛选器</summary>
public enum RecordFilterKind { All, Deduction, AtLeast2, AtLeast3, Custom }
