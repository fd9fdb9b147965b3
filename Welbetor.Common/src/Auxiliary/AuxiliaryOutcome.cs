/*
 * Immutable record pairing a message text with whether it reports an error.
 */
namespace Welbetor.Auxiliary;

public record AuxiliaryOutcome (string Message, bool IsError);
