/*
 * Plain checklist rows used in user editing, one type for branches and one for roles. They raise
 * no change notifications.
 */
namespace SellaNor.Views;

/// <summary>Kullanıcı düzenlemede işaretlenebilir şube.</summary>
public class BranchAccessItem
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public bool IsSelected { get; set; }
}

/// <summary>Kullanıcı düzenlemede işaretlenebilir rol.</summary>
public class RoleCheckItem
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public bool IsSelected { get; set; }
}
