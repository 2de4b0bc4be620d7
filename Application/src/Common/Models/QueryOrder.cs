/*
 * Enumerations that choose the field and the direction used to order query results.
 */
namespace Application.Common.Models;

public enum QueryOrderField
{
    Name,
    FileCount,
    Size,
    Status,
    CreatedOn,
    LastActivityOn
}

public enum QueryOrderDirection
{
    Asc,
    Desc
}
