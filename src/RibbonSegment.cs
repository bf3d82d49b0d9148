/*
 * Ribbon segments, each a From to To range in one colour.
 */
using UnityEngine;

namespace Minimap;

internal struct RibbonSegment
{
    internal int From;
    internal int To;
    internal Color32 Colour;
}
