/*
 * A four-way choice: no action, wait, recolour or rebuild.
 */
namespace Minimap;

internal enum WaterResponse
{
    None,
    Wait,
    Recolour,
    Rebuild,
}
