/*
 * Three rings, Inner to Outer, numbered zero to two.
 */
namespace Welbetor.ViewModels;

public enum ResourceOrbitalRing
{
    Inner = 0,
    Middle = 1,
    Outer = 2
}
