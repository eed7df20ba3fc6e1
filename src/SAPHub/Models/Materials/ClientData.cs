/*
 * Client-level material data, holding only the unit as a string.
 */
namespace SAPHub.Models.Materials;

public record ClientData(string Unit);
