/*
 * Names three rings in order from Inner (0) through Middle (1) to Outer (2).
 */
namespace Welbetor.ViewModels;

public enum ResourceOrbitalRing
{
    Inner,
    Middle,
    Outer
}
