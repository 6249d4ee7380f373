/*
 * Defines an immutable record holding a type string, start and end integers, and a score, with
 * equality by value.
 */
namespace BravoVel.Desktop.Core;

public sealed record AiEntity(string Type, int Start, int End, double Score);
