/*
 * Selects the audit view; Unknown, which is zero, is the default value.
 */
namespace Talrotro.OfficeTools.Audit.Model
{
    public enum AuditMode
    {
        Unknown = 0,
        Precedents = 1,
        DependentsTree = 2,
        CellGraph = 3
    }
}
