/*
 * Wraps one Honor record as a list row: From builds one slot preview for each entry of
 * HonorService.AllSlots, in that order, and Title and DetailLine format the record's text fields
 * for display.
 */
using ClassMasterWPF.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ClassMasterWPF.ViewModels;

/// <summary>学生荣誉库单行视图模型：标题、获奖日期、发证机构、证书号、备注、图片缩略图。</summary>
public class HonorRowViewModel
{
    public ClassMasterWPF.Models.Honor Model { get; set; } = new();
    /// <summary>图片槽的预览状态（按 AllSlots 顺序）。</summary>
    public System.Collections.Generic.List<HonorSlotViewModel> Slots { get; set; } = new();

    /// <summary>
    /// A null, empty or whitespace-only title is replaced by the placeholder text.
    /// </summary>
    public string Title => string.IsNullOrWhiteSpace(Model.Title) ? "（未填写名称）" : Model.Title;
    public string Summary => Model.Summary;
    /// <summary>详情行：日期 · 发证机构 · 证书号 · 备注（按存在的字段拼接）。</summary>
    public string DetailLine
    {
        get
        {
            var parts = new System.Collections.Generic.List<string>();
            if (!string.IsNullOrEmpty(Model.AwardedDate)) parts.Add(Model.AwardedDate);
            if (!string.IsNullOrEmpty(Model.Issuer)) parts.Add(Model.Issuer);
            if (!string.IsNullOrEmpty(Model.CertNo)) parts.Add("证书号 " + Model.CertNo);
            if (!string.IsNullOrEmpty(Model.Note)) parts.Add(Model.Note);
            return string.Join("　·　", parts);
        }
    }

    public static HonorRowViewModel From(ClassMasterWPF.Models.Honor h)
    {
        var vm = new HonorRowViewModel { Model = h };
        foreach (var slot in HonorService.AllSlots)
        {
            // Any slot other than Entry and Cert falls through to ImageHold. A null image key is
            // stored as an empty string.
            string? key = slot switch
            {
                HonorService.Slot.Entry => h.ImageEntry,
                HonorService.Slot.Cert => h.ImageCert,
                _ => h.ImageHold,
            };
            vm.Slots.Add(new HonorSlotViewModel
            {
                Slot = slot,
                Label = HonorService.SlotLabel(slot),
                Key = key ?? "",
            });
        }
        return vm;
    }
}
