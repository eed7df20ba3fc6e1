/*
 * Material master row holding only its number, which AppDataContext maps as the primary key.
 */
namespace SAPHub.AppDb.Model;

public class MaterialMaster
{
    public string? MaterialNo { get; set; }
}
