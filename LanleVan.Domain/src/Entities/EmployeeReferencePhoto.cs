/*
 * Records where a stored reference photo of an employee lives and who uploaded it.
 */
using LanleVan.Domain.Common;
using LanleVan.Domain.Interfaces;

namespace LanleVan.Domain.Entities;

public class EmployeeReferencePhoto : Entity, ICompanyOwned
{
    public Guid CompanyId { get; set; }
    public Guid EmployeeId { get; set; }
    public string StoragePath { get; set; } = "";
    public Guid? UploadedByUserId { get; set; }
}
