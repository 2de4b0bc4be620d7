/*
 * Minimal workspace reference whose Id and Name may both be null.
 */
namespace CiApi.Models.Common;

public class MiniWorkspace
{
    public string? Id { get; set; }
    public string? Name { get; set; }
}
