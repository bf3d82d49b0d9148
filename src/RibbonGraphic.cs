/*
 * Draws the shot overlay on the minimap as one UI mesh: a dashed aim ray, then either a fan of
 * possible outcomes or the shot ribbon with its flag tick and charge marker. A caller pushes
 * inputs in each frame through SetAimLine and Refresh. Both compare the inputs with what was last
 * built and call SetVerticesDirty only on a visible change. Unity then reruns OnPopulateMesh,
 * which rebuilds the whole mesh from the stored fields, projecting through the _frame that Refresh
 * last stored.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Minimap
{
    internal sealed class RibbonGraphic : MaskableGraphic
    {
        /// <summary>
        /// Widths are in map units. The edge is 3 wider than the core, so 1.5 of dark shows on each
        /// side of the colour.
        /// </summary>
        private const float CoreWidth = 4f;
        private const float EdgeWidth = 7f;
        private static readonly Color32 Edge = new Color32(0, 0, 0, 120);
        private static readonly Color32 StaleColour = new Color32(170, 170, 170, 128);
        private static readonly Color32 Tick = new Color32(255, 255, 255, 255);
        private static readonly Color32 OverRed = new Color32(230, 50, 45, 255);
        private static readonly Color32 AimCore = new Color32(255, 255, 255, 210);
        /// <summary>
        /// Slot 0 holds the ball and slots 1..301 hold samples 0..300, so sample k sits at index k
        /// + 1 and 301 segments join them.
        /// </summary>
        private readonly Vector2[] _points = new Vector2[302];
        /// <summary>
        /// Grows in PopulateFan when the fan has more directions than it holds, and is never
        /// shrunk.
        /// </summary>
        private Vector2[] _fanPoints = new Vector2[32];
        private int _builtFanVersion = -1;
        /// <summary>
        /// Filled by AimLine.Dashes as start/end pairs: dash i runs from element 2i to element 2i +
        /// 1, with room for 160 pairs.
        /// </summary>
        private readonly Vector2[] _aimDashes = new Vector2[320];
        // Built-state guard, field by field, so change detection says
        // what changed.
        private RibbonModel _model;
        private FanModel _fan;
        private bool _showFan;
        private bool _builtShowFan;
        private MapFrame _frame;
        private int _builtVersion = -1;
        private RibbonState _state;
        private RibbonState _builtState;
        private int _builtCharge = -1;
        private bool _builtOver;
        private bool _showCharge;
        private bool _builtShowCharge;
        private bool _showFlag;
        private bool _builtShowFlag;
        private bool _aimShow;
        private Vector2 _aimBall;
        private float _aimYaw;

        /// <summary>
        /// Skips the redraw when visibility is unchanged and the line is either hidden or has
        /// barely moved. An sqrMagnitude under 0.0025 means the ball moved less than 0.05 world
        /// units, and the yaw must also have turned less than 0.2 degrees. E.g. a 0.03 move
        /// (0.0009) with a 0.1 degree turn leaves the mesh alone. While the line is hidden, new
        /// positions are not stored; showing it again always stores them and redraws.
        /// </summary>
        internal void SetAimLine(bool show, Vector2 ballWorld, float yawDeg)
        {
            if (show == _aimShow)
            {
                if (!show ||
                    ((ballWorld - _aimBall).sqrMagnitude < 0.0025f
                     && Mathf.Abs(Mathf.DeltaAngle(yawDeg, _aimYaw)) < 0.2f))
                {
                    return;
                }
            }

            _aimShow = show;
            _aimBall = ballWorld;
            _aimYaw = yawDeg;
            SetVerticesDirty();
        }

        /// <summary>
        /// Stores the inputs OnPopulateMesh reads, works out what will be drawn, and compares that
        /// with the snapshot taken at the last rebuild. A value only counts while it is shown: the
        /// fan version is compared only when the fan is drawn, and the charge index and overcharge
        /// only when the charge marker is.
        /// </summary>
        internal void Refresh(RibbonModel model, FanModel fan, bool fanVisible, MapFrame frame,
                              float now, bool showFlag, bool showLine)
        {
            _model = model;
            _fan = fan;
            _frame = frame;
            // _state is the state actually drawn, chosen by ShotDisplay from the model's state and
            // showLine; FanShown is given that drawn state.
            _state = ShotDisplay.Drawn(model.State(now), showLine);
            _showFan = ShotDisplay.FanShown(_state, fanVisible, fan != null && fan.Complete);
            // The charge marker only appears on a Live ribbon, and only while the model reports it
            // visible at now.
            _showCharge = _state == RibbonState.Live && model.ChargeVisible(now);
            _showFlag = showFlag;

            // Nothing under the mesh changed and the frame has not visibly
            // moved: skip rebuilding the ribbon's vertices.
            if (model.Version == _builtVersion
                && _state == _builtState
                && _showCharge == _builtShowCharge
                && _showFlag == _builtShowFlag
                && _showFan == _builtShowFan
                && (!_showFan || fan.Version == _builtFanVersion)
                && (!_showCharge || (model.ChargeIndex == _builtCharge
                    && model.Overcharged == _builtOver))
                && !FrameMoved(frame))
            {
                return;
            }

            // Snapshots everything the comparison above reads; the fan version is recorded as -1
            // when there is no fan.
            _builtVersion = model.Version;
            _builtState = _state;
            _builtShowCharge = _showCharge;
            _builtShowFlag = _showFlag;
            _builtCharge = model.ChargeIndex;
            _builtOver = model.Overcharged;
            _builtFrame = frame;
            _builtShowFan = _showFan;
            _builtFanVersion = fan != null ? fan.Version : -1;
            SetVerticesDirty();
        }

        private MapFrame _builtFrame;

        /// <summary>
        /// Measures the centre shift in map pixels, so the threshold holds at any zoom. At 2 pixels
        /// per metre, a 0.3 m shift is 0.6 px and counts as moved, while 0.2 m (0.4 px) does not. A
        /// yaw change over 0.2 degrees, any scale change beyond float noise, a vertical offset over
        /// half a pixel or a new size also count.
        /// </summary>
        private bool FrameMoved(MapFrame f)
        {
            float ppm = f.PixelsPerMetre;

            return (f.CentreWorld - _builtFrame.CentreWorld).magnitude * ppm > 0.5f
                   || Mathf.Abs(Mathf.DeltaAngle(f.YawDeg, _builtFrame.YawDeg)) > 0.2f
                   || Mathf.Abs(ppm - _builtFrame.PixelsPerMetre) > 0.0001f
                   || Mathf.Abs(f.CentreOffsetY - _builtFrame.CentreOffsetY) > 0.5f
                   || f.SizePx != _builtFrame.SizePx;
        }

        /// <summary>
        /// Rebuilds from nothing each time. Later passes draw over earlier ones, so the order of
        /// the passes sets what lies on top.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();

            // The aim ray under everything else, in dashes.
            if (_aimShow)
            {
                int segs = AimLine.Dashes(_frame, _aimBall, _aimYaw, AimLine.DashPx, AimLine.GapPx, _aimDashes);

                for (int i = 0; i < segs; i++)
                {
                    // A dark edge under a light core, so it shows over
                    // light and dark ground alike.
                    Line(vh, _aimDashes[2 * i], _aimDashes[2 * i + 1], 5f, Edge);
                }

                // The cores go in a second pass after every edge, so no dash's edge covers a
                // neighbouring dash's core.
                for (int i = 0; i < segs; i++)
                {
                    Line(vh, _aimDashes[2 * i], _aimDashes[2 * i + 1], 2.5f, AimCore);
                }
            }

            // The fan replaces the ribbon and its markers entirely; nothing else is drawn while it
            // shows.
            if (_showFan)
            {
                PopulateFan(vh);
                return;
            }
            if (_model == null || _state == RibbonState.None)
            {
                return;
            }

            // Points projected once, because the geometry asks where its
            // neighbour went more than once per vertex.
            _points[0] = _frame.WorldToMap(_model.BallWorld);

            // All 301 samples are projected, whatever ranges the segments cover.
            for (int i = 0; i < RibbonModel.SampleCount; i++)
            {
                _points[i + 1] = _frame.WorldToMap(_model.Sample(i).PosWorld);
            }

            // Edge first, so the colours sit on top of it.
            for (int i = 0; i < RibbonModel.SampleCount; i++)
            {
                Line(vh, _points[i], _points[i + 1], EdgeWidth, Edge);
            }

            bool stale = _state == RibbonState.Stale;

            // Each segment colours its inclusive range From..To as lines from point i to point i +
            // 1, so To must stay at most 300 for _points to hold i + 1.
            for (int s = 0; s < _model.SegmentCount; s++)
            {
                RibbonSegment seg = _model.Segment(s);
                // A stale ribbon draws every segment in one grey and keeps that grey's own alpha.
                Color32 colour = stale ? StaleColour : seg.Colour;

                if (!stale)
                {
                    // 60% opacity within the line.
                    colour.a = 153;
                }

                // Vertex 0 is the ball origin; the first segment starts there.
                int from = s == 0 ? 0 : seg.From;

                for (int i = from; i <= seg.To; i++)
                {
                    Line(vh, _points[i], _points[i + 1], CoreWidth, colour);
                }
            }

            // A stale ribbon shows no flag tick and no charge marker.
            if (stale)
            {
                return;
            }

            if (_showFlag && _model.FlagIndex >= 0)
            {
                // FlagIndex counts samples, hence the + 1 into _points.
                Vector2 at = _points[_model.FlagIndex + 1];
                // The tick crosses the ribbon at a right angle and reaches 7 units to either side
                // of the flag point.
                Vector2 across = Perp(Direction(_model.FlagIndex + 1));
                Line(vh, at - across * 7f, at + across * 7f, 2.5f, Tick);
            }

            if (_showCharge)
            {
                Vector2 at = _points[_model.ChargeIndex + 1];
                // The discs stack: dark 5.5 behind, red 4.5 when overcharged, then white 3.2 on
                // top. Overcharge therefore shows as a red ring 1.3 wide between the white centre
                // and the dark rim.
                Disc(vh, at, 5.5f, Edge);

                if (_model.Overcharged)
                {
                    Disc(vh, at, 4.5f, OverRed);
                }

                Disc(vh, at, 3.2f, Tick);
            }
        }

        /// <summary>
        /// Draws one triangle per direction, from the ball to two consecutive outline points, with
        /// the last wedge wrapping back to point 0 to close the shape. It then outlines each
        /// wedge's outer edge in that wedge's colour, over a dark edge.
        /// </summary>
        private void PopulateFan(VertexHelper vh)
        {
            int n = _fan.Directions;
            if (_fanPoints.Length < n)
            {
                _fanPoints = new Vector2[n];
            }

            Vector2 origin = _frame.WorldToMap(_fan.BallWorld);

            for (int i = 0; i < n; i++)
            {
                _fanPoints[i] = _frame.WorldToMap(_fan.OutlinePoint(i));
            }

            for (int i = 0; i < n; i++)
            {
                Color32 c = _fan.WedgeColour(i);
                // Wedges fill at alpha 51 and their rims at 178. Each wedge gets three fresh
                // vertices rather than shared ones, so neighbouring wedges can carry different
                // colours.
                c.a = 51;

                int b = vh.currentVertCount;
                vh.AddVert(origin, c, Vector4.zero);
                vh.AddVert(_fanPoints[i], c, Vector4.zero);
                vh.AddVert(_fanPoints[(i + 1) % n], c, Vector4.zero);
                vh.AddTriangle(b, b + 1, b + 2);
            }

            for (int i = 0; i < n; i++)
            {
                Vector2 a = _fanPoints[i];
                Vector2 b = _fanPoints[(i + 1) % n];
                Line(vh, a, b, 4.5f, Edge);
                Color32 c = _fan.WedgeColour(i);
                c.a = 178;
                Line(vh, a, b, 2.5f, c);
            }
        }

        /// <summary>
        /// Estimates the ribbon's heading at point i from its neighbours on each side, clamped at
        /// the ends of the array. When both neighbours sit on the same spot, it returns up rather
        /// than normalising a zero vector.
        /// </summary>
        private Vector2 Direction(int i)
        {
            Vector2 a = _points[Mathf.Max(0, i - 1)];
            Vector2 b = _points[Mathf.Min(_points.Length - 1, i + 1)] - a;

            return b.sqrMagnitude > 1e-6f ? b.normalized : Vector2.up;
        }

        private static Vector2 Perp(Vector2 d) => new Vector2(-d.y, d.x);

        /// <summary>
        /// Draws a segment as a quad of the given full width, stretched a quarter width past each
        /// end so that consecutive segments overlap and leave no gap at bends. E.g. width 4 puts
        /// the corners 2 to either side and 1 past each end. Segments shorter than 0.001 are
        /// skipped, since they have no direction to build a normal from.
        /// </summary>
        private static void Line(VertexHelper vh, Vector2 a, Vector2 b, float width, Color32 c)
        {
            Vector2 along = b - a;
            if (along.sqrMagnitude < 1e-6f)
            {
                return;
            }

            Vector2 across = Perp(along).normalized * (width * 0.5f);
            Vector2 overlap = along.normalized * (width * 0.25f);
            int i = vh.currentVertCount;
            vh.AddVert(a - overlap - across, c, Vector4.zero);
            vh.AddVert(a - overlap + across, c, Vector4.zero);
            vh.AddVert(b + overlap + across, c, Vector4.zero);
            vh.AddVert(b + overlap - across, c, Vector4.zero);
            vh.AddTriangle(i, i + 1, i + 2);
            vh.AddTriangle(i, i + 2, i + 3);
        }

        /// <summary>
        /// Builds a 12-sided triangle fan: a centre vertex, then twelve rim vertices, with the last
        /// triangle wrapping from rim vertex 11 back to rim vertex 0.
        /// </summary>
        private static void Disc(VertexHelper vh, Vector2 centre, float radius, Color32 c)
        {
            const int sides = 12;

            int i = vh.currentVertCount;
            vh.AddVert(centre, c, Vector4.zero);

            for (int s = 0; s < sides; s++)
            {
                float a = s * Mathf.PI * 2f / sides;
                vh.AddVert(centre + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius, c, Vector4.zero);
            }

            for (int s = 0; s < sides; s++)
            {
                vh.AddTriangle(i, i + 1 + s, i + 1 + ((s + 1) % sides));
            }
        }
    }
}
