/*
 * A material number with its client data, descriptions and plant data.
 */
namespace SAPHub.Models.Materials;

public record MaterialMasterRecord(
    string MaterialNo,
    ClientData ClientData,
    DescriptionData[] Descriptions,
    PlantData[] PlantData);
