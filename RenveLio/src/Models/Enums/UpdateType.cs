/*
 * Grades an update as mandatory, recommended or optional, or reports None or Unknown.
 */
namespace RenveLio.Models.Enums;

public enum UpdateType
{
    Mandatory,
    Recommended,
    Optional,
    None,
    Unknown
}
