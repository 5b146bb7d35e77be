/*
 * Selects one of two card layout densities: Compact or Comfortable.
 */
namespace ClipManager.Core.Models;

public enum CardDensity
{
    Compact,
    Comfortable,
}
