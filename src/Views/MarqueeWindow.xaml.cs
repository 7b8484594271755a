namespace ClassMasterWPF.Views;

/// <summary>跑马灯状态</summary>
public enum MarqueeState { Normal, Running, Locked, Winner, WinnerDim }
