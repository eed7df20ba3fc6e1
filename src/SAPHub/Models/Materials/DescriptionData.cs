/*
 * A material description paired with the language it is in.
 */
namespace SAPHub.Models.Materials;

public record DescriptionData(string Language, string Description);
