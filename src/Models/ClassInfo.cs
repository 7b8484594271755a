/*
 * Pairs an integer id with a class name that starts empty rather than null.
 */
namespace ClassMasterWPF.Models;
public class ClassInfo
{
    public int Id { get; set; }
    public string ClassName { get; set; } = "";
}
