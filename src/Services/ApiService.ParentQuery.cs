namespace ClassMasterWPF.Services;

public static partial class ApiService
{
    // ---------------- 家长查询 ----------------
    public static string GetParentQueryUrl() => $"{BaseUrl}/static/parent_query.html";
}
