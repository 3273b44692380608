// Stand-in for the data classes of the Google.Apis.Admin.Directory.directory_v1 package, which no
// registry serves here: only the properties that the org-unit tree reads.
namespace Google.Apis.Admin.Directory.directory_v1.Data
{
    /// <summary>Stand-in for an organizational unit of the Admin SDK Directory API.</summary>
    public class OrgUnit
    {
        public virtual string? Name { get; set; }
        public virtual string? OrgUnitId { get; set; }
        public virtual string? OrgUnitPath { get; set; }
        public virtual string? ParentOrgUnitPath { get; set; }
    }

    /// <summary>Stand-in for a user of the Admin SDK Directory API.</summary>
    public class User
    {
        public virtual string? OrgUnitPath { get; set; }
        public virtual string? PrimaryEmail { get; set; }
    }
}
