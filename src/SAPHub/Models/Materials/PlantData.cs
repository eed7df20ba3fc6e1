/*
 * Per-plant material data: the plant and its purchasing group.
 */
namespace SAPHub.Models.Materials;

public record PlantData(string Plant, string PurchasingGroup);
