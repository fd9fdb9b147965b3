/*
 * Immutable record of four integer counts: asked, eligible, inspected and indexed.
 */
namespace Welbetor.Auxiliary;

public record InspectionCounts (int Asked, int Eligible, int Inspected, int Indexed);
