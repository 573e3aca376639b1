/*
 * Builds lightning and fire effects that hug a blade's real outline. Shape reduces the blade's
 * vertices to a spine of slice midpoints with half-widths; Strip turns that spine into a thin
 * triangle mesh cached on the BladeShape; At interpolates a point and width along it. Lightning
 * creates a child under the blade node, fills it with line renderers that BladeArcs re-rolls on a
 * timer, and clones a prefab's sparks and light onto the blade. Flames does the same with fire and
 * glow. OnBlade makes a cloned particle system emit from the strip, Lamp hangs a scaled light at
 * mid-blade, and Dim lowers the alpha of a particle colour.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using static Iaido_Katana.Plugin;

namespace Iaido_Katana
{
    /// <summary>
    /// Spine and Half are parallel arrays in the blade node's local space. Strip is built on first
    /// use and shared by every effect that uses this shape.
    /// </summary>
    internal sealed class BladeShape
    {
        internal Vector3[] Spine;
        internal float[] Half;
        internal Mesh Strip;
    }

    /// <summary>
    /// Line points are written in the effect's local space, so the bolts follow the blade as it
    /// moves.
    /// </summary>
    internal sealed class BladeArcs : MonoBehaviour
    {
        public Vector3[] Spine;
        public float[] Half;
        /// <summary>
        /// Scales every random offset and fork length, matching the line widths that Lightning
        /// scales by the same size.
        /// </summary>
        public float Size = 1f;

        private LineRenderer[] _lines;
        private Vector3[] _points;
        /// <summary>
        /// The time of the next re-roll; Update compares it against Time.time.
        /// </summary>
        private float _next;

        // Lightning recycles its prefab's lines and only rewrites their
        // points in Update, so a strike born at a blade tip waits a frame and
        // shows at wherever the previous one had left the blade.
        private void Update()
        {
            if ( Time.time < _next )
                return;
            _next = Time.time + BladeFx.ArcSeconds;
            Roll();
        }

        /// <summary>
        /// At needs at least two spine points to interpolate between. Lines are counted by name
        /// first, so each arc and each fork learns both its index and the total of its own kind.
        /// </summary>
        internal void Roll()
        {
            if ( Spine == null || Spine.Length < 2 )
                return;
            // Child line renderers are fetched once, inactive ones included, and reused on later
            // rolls.
            if ( _lines == null || _lines.Length == 0 )
                _lines = GetComponentsInChildren<LineRenderer>( true );
            int count = 0;
            int forks = 0;
            foreach ( var line in _lines )
            {
                if ( line.name == BladeFx.ForkName ) forks++;
                else count++;
            }

            int arc = 0;
            int fork = 0;
            for ( int n = 0; n < _lines.Length; n++ )
            {
                if ( _lines[n].name == BladeFx.ForkName )
                    Fork( _lines[n], fork++, forks );
                else
                    Arc( _lines[n], arc++, count );
            }
        }

        // A strike anywhere along the blade, bowing the way a discharge does.
        private void Arc( LineRenderer line, int k, int count )
        {
            // ArcSteps points per spine segment plus the last point; for example, 17 spine points
            // give 16 × 3 + 1 = 49 points.
            int steps = ( Spine.Length - 1 ) * BladeFx.ArcSteps + 1;
            // One buffer is shared by all arcs and is reallocated only when the step count
            // changes.
            if ( _points == null || _points.Length != steps )
                _points = new Vector3[steps];
            // The first arc, or an only arc, runs from near the root to near the tip.
            float from = Random.Range( 0f, .05f );
            float to = Random.Range( .95f, 1f );
            if ( k > 0 && count > 1 )
            {
                // Fixed-length strips cut up the whole blade between them, root to
                // tip, and a whole blade's worth always goes off at once.
                float span = Random.Range( BladeFx.ArcStretchMin, BladeFx.ArcStretchMax );
                // Each later arc is centred at a random spot within its own share of the blade and
                // clamped so it stays on the blade. For example, with count 7, k 3, a random value
                // of .5 and a span of .4: 2.5 / 6 − .2 ≈ .217, which gives .217 to .617.
                from = Mathf.Clamp( ( k - 1 + Random.value ) / ( count - 1 ) - span * .5f, 0f, 1f - span );
                to = from + span;
            }

            for ( int i = 0; i < steps; i++ )
            {
                float u = (float) i / ( steps - 1 );
                var p = BladeFx.At( Spine, Half, Mathf.Lerp( from, to, u ), out float width );
                // Displacement fades to nothing over the first and last ArcEnds of the strike, so
                // both ends sit on the spine; for example, u of .1 gives .1 / .2 = .5.
                float end = Mathf.Clamp01( Mathf.Min( u, 1f - u ) / BladeFx.ArcEnds );
                // Sideways jitter scales with the local half-width, while depth jitter is a fixed
                // small amount; along the blade there is none.
                _points[i] = p + new Vector3(
                    Random.Range( -1f, 1f ) * width * BladeFx.ArcAcross,
                    0f,
                    Random.Range( -1f, 1f ) * BladeFx.ArcOff ) * ( end * Size );
            }
            line.positionCount = steps;
            line.SetPositions( _points );
        }

        // A limb jumping off the stem for a moment, then gone.
        private void Fork( LineRenderer line, int k, int count )
        {
            // Each roll a fork shows with ForkChance probability and is otherwise hidden until a
            // later roll.
            line.enabled = Random.value < BladeFx.ForkChance;
            if ( !line.enabled )
                return;
            // Fork k of count starts inside its own share of the span from .05 to .97 along the
            // blade.
            var at = BladeFx.At( Spine, Half, Mathf.Lerp( .05f, .97f, ( k + Random.value ) / Mathf.Max( 1, count ) ), out _ );
            // The direction points to a random side, always tilted upward, with a small forward or
            // backward lean.
            var direction = new Vector3(
                Random.value < .5f ? -1f : 1f,
                Random.Range( .2f, .9f ),
                Random.Range( -.4f, .4f ) ).normalized;
            // The first point sits on the blade; the other three step along the direction, each
            // jittered by 15% of the fork's length.
            line.positionCount = 4;
            for ( int i = 0; i < 4; i++ )
            {
                var wild = i == 0 ? Vector3.zero :
                    new Vector3( Random.Range( -1f, 1f ), Random.Range( -1f, 1f ), Random.Range( -1f, 1f ) ) * ( BladeFx.ForkLength * Size * .15f );
                line.SetPosition( i, at + direction * ( BladeFx.ForkLength * Size * i / 3f ) + wild );
            }
        }
    }

    internal static class BladeFx
    {
        // The spine's slices, thinnest toward the tip.
        internal const int SpineSlices = 16;
        // How much of each slice's own width the visible crackle spans.
        internal const float StripShare = .7f;
        // Every arc shares one shape and pattern, so the count is kept to what
        // reads as a discharge along the edge.
        internal const int ArcLines = 7;
        /// <summary>
        /// Fork lines are created after the ArcLines arcs and told apart from them by ForkName.
        /// </summary>
        internal const int ForkLines = 4;
        /// <summary>
        /// The number of line points per spine segment in each arc.
        /// </summary>
        internal const int ArcSteps = 3;
        internal const float ArcWidth = .011f;
        internal const float ArcAcross = .8f;
        internal const float ArcOff = .008f;
        /// <summary>
        /// Seconds between re-rolls, which works out to about 14 new shapes a second.
        /// </summary>
        internal const float ArcSeconds = .07f;
        internal const float ForkLength = .095f;
        internal const float ForkChance = .6f;
        /// <summary>
        /// The range of blade fraction that each arc after the first covers.
        /// </summary>
        internal const float ArcStretchMin = .3f;
        internal const float ArcStretchMax = .45f;
        /// <summary>
        /// Also the starting key of each line's width curve.
        /// </summary>
        internal const float ArcEnds = .2f;
        // Cloud, sparks and the point of light. The lightning prefab reaches
        // twenty-plus metres, so it has to be drawn here, on the blade.
        internal const float StormSize = 1.56f;
        /// <summary>
        /// Multiplies the material's colour properties and the lamp's share whenever it is not 1.
        /// </summary>
        internal const float StormBright = 1.3f;
        internal const float SparkSize = .68f;
        internal const float SparkRate = 3f;
        internal const float LightningLight = .5f;
        // Flame and the gem's glow, along the blade and scaled to the sword's
        // twenty centimetres.
        internal const float FlameSize = .18f;
        internal const float FlameRise = .22f;
        internal const float FlameAlpha = .35f;
        internal const float FlameRate = 1.1f;
        internal const float GlowSize = .21f;
        internal const float GlowAlpha = .3f;
        internal const float GlowRate = .5f;
        internal const float FrostLight = .35f;
        /// <summary>
        /// Set on fork lines at creation and checked by BladeArcs to sort forks from arcs.
        /// </summary>
        internal const string ForkName = "fork";

        // The bolts a strike throws are the prefab's own trail lines, driven by
        // one of its two renderers. The gap between colours exists because
        // electricity is; the other stroke is hot enough to read as fire.
        internal static readonly Color ArcHot = new Color( 1f, .62f, .5f, 1f );
        internal static readonly Color ArcDeep = new Color( 1f, .17f, 0f, 1f );
        internal static readonly Color StormHot = new Color( .86f, .96f, 1f, 1f );
        internal static readonly Color StormDeep = new Color( .48f, .8f, 1f, 1f );
        /// <summary>
        /// Only the properties that the material's shader actually has are brightened.
        /// </summary>
        private static readonly string[] BrightColours = { "_Color", "_TintColor", "_EmissionColor" };

        // The blade's outline as it really is: slices across its own width and
        // cut to its own top, not a quad over the bounding box.
        internal static BladeShape Shape( List<Vector3> v, float from )
        {
            // y is treated as the blade's length and x as its width, and z is dropped; top is the
            // highest vertex.
            float top = float.MinValue;
            foreach ( var p in v )
                top = Mathf.Max( top, p.y );
            var spine = new List<Vector3>();
            var half = new List<float>();
            // from is where the blade starts on y; for example, from 0 and a top of .8 give slices
            // .05 tall.
            float sliceHeight = ( top - from ) / SpineSlices;
            for ( int i = 0; i < SpineSlices; i++ )
            {
                float y0 = from + i * sliceHeight;
                float y1 = y0 + sliceHeight;
                float left = float.MaxValue;
                float right = float.MinValue;
                foreach ( var p in v )
                    if ( p.y >= y0 && p.y <= y1 )
                    {
                        left = Mathf.Min( left, p.x );
                        right = Mathf.Max( right, p.x );
                    }
                // A slice with no vertices adds nothing, so the spine can have fewer than
                // SpineSlices points, with uneven spacing between them.
                if ( right < left )
                    continue;
                spine.Add( new Vector3( ( left + right ) * .5f, y0 + sliceHeight * .5f, 0f ) );
                half.Add( ( right - left ) * .5f );
            }
            var tip = Vector3.zero;
            int tipVertices = 0;
            foreach ( var p in v )
                if ( p.y > top - .004f )
                {
                    tip += p;
                    tipVertices++;
                }
            if ( tipVertices > 0 )
            {
                spine.Add( new Vector3( tip.x / tipVertices, top, 0f ) );
                half.Add( 0f );
            }

            return new BladeShape { Spine = spine.ToArray(), Half = half.ToArray() };
        }

        private static Mesh Strip( BladeShape shape )
        {
            // The mesh is built once per shape and returned from the cache afterwards.
            if ( shape.Strip )
                return shape.Strip;
            int n = shape.Spine.Length;
            var vertices = new Vector3[n * 2];
            // Each pair of neighbouring spine points makes a quad of two triangles with six
            // indices; 17 points give 96.
            var triangles = new int[Mathf.Max( 0, n - 1 ) * 6];
            for ( int i = 0; i < n; i++ )
            {
                // The strip is narrowed to StripShare of the blade, but never below .002 either
                // side, so the zero-width tip still has area to emit from.
                var side = new Vector3( Mathf.Max( .002f, shape.Half[i] * StripShare ), 0f, 0f );
                vertices[i * 2] = shape.Spine[i] - side;
                vertices[i * 2 + 1] = shape.Spine[i] + side;
            }
            int t = 0;
            for ( int i = 0; i < n - 1; i++ )
            {
                int a = i * 2;
                // Vertices alternate left and right, so each quad is split into a, a+2, a+1 and
                // a+1, a+2, a+3, both with the same winding.
                triangles[t++] = a;
                triangles[t++] = a + 2;
                triangles[t++] = a + 1;
                triangles[t++] = a + 1;
                triangles[t++] = a + 2;
                triangles[t++] = a + 3;
            }
            var mesh = new Mesh { name = "IaidoKatana_blade_strip", vertices = vertices, triangles = triangles };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return shape.Strip = mesh;
        }

        // A point and a width anywhere along the blade, root to tip.
        internal static Vector3 At( Vector3[] spine, float[] half, float u, out float width )
        {
            // For example, with 17 points u of .5 gives the point at index 8. u of 1 gives cell 15
            // with fraction 1, which is exactly the last point. Values of u outside 0 to 1 are
            // clamped.
            float at = Mathf.Clamp01( u ) * ( spine.Length - 1 );
            int cell = Mathf.Min( (int) at, spine.Length - 2 );
            width = Mathf.Lerp( half[cell], half[cell + 1], at - cell );
            return Vector3.Lerp( spine[cell], spine[cell + 1], at - cell );
        }

        // One foil's own lightning effect, recoloured, fitted to the blade and
        // played any time the blade speaks.
        internal static GameObject Lightning( Transform node, BladeShape blade, Transform vfx, string name,
            Color hot, Color deep, float size = 1f, float bright = 1f )
        {
            // The effect and all its parts take the node's layer, so they render with the blade.
            int layer = node.gameObject.layer;
            var effect = new GameObject( name ) { layer = layer };
            // The effect is built inactive and switched on only at the end, so its cloned parts
            // start with their final settings.
            effect.SetActive( false );
            effect.transform.SetParent( node, false );

            // The prefab's own trail line renderer, recoloured, over lines that
            // live and die on their own.
            var lightning = vfx.Find( "Lightning" );
            var renderer = lightning ? lightning.GetComponent<ParticleSystemRenderer>() : null;
            // Arcs are made only if the prefab has a Lightning child with a trail material; the
            // sparks and the light are added either way.
            var material = renderer ? renderer.trailMaterial : null;
            if ( material )
            {
                var arcs = effect.AddComponent<BladeArcs>();
                arcs.Spine = blade.Spine;
                arcs.Half = blade.Half;
                arcs.Size = size;
                if ( bright != 1f )
                {
                    // The material is copied before brightening, so the prefab's shared material
                    // keeps its colours.
                    material = new Material( material );
                    foreach ( var colour in BrightColours )
                        if ( material.HasProperty( colour ) )
                        {
                            var c = material.GetColor( colour );
                            material.SetColor( colour, new Color( c.r * bright, c.g * bright, c.b * bright, c.a ) );
                        }
                }
                for ( int n = 0; n < ArcLines + ForkLines; n++ )
                {
                    bool fork = n >= ArcLines;
                    var go = new GameObject( fork ? ForkName : "arc", typeof( LineRenderer ) ) { layer = layer };
                    go.transform.SetParent( effect.transform, false );
                    var line = go.GetComponent<LineRenderer>();
                    line.sharedMaterial = material;
                    line.useWorldSpace = false;
                    line.textureMode = LineTextureMode.Stretch;
                    line.shadowCastingMode = ShadowCastingMode.Off;
                    line.receiveShadows = false;
                    // The first arc and every fork are thinner than the other arcs, and all widths
                    // scale with size.
                    line.widthMultiplier = ( fork || n == 0 ? .0066f : ArcWidth ) * size;
                    line.numCornerVertices = 2;
                    // Thin where it joins the blade, hot through its middle.
                    line.widthCurve = new AnimationCurve(
                        new Keyframe( 0f, ArcEnds ), new Keyframe( .15f, 1f ),
                        new Keyframe( .85f, 1f ), new Keyframe( 1f, .1f ) );
                    line.startColor = n == 0 ? hot : deep;
                    line.endColor = n == 0 ? hot : deep;
                }
                // Rolled once here, so the lines have points before BladeArcs' first Update.
                arcs.Roll();
            }

            // Sparks leaping off the blade, travelling back into it.
            var sparcs = vfx.Find( "Sparcs" );
            if ( sparcs )
            {
                // Sparks are cloned onto the blade strip, then made smaller and emitted more
                // often.
                var spark = OnBlade( sparcs, effect.transform, blade, layer );
                var main = spark.main;
                main.startSizeMultiplier *= SparkSize;
                var emission = spark.emission;
                emission.rateOverTimeMultiplier *= SparkRate;
            }

            // Lamp does nothing when the prefab has no light; the light share is brightened
            // together with the material.
            Lamp( vfx.Find( "Point light" ), effect.transform, blade, layer, LightningLight * bright );

            effect.SetActive( true );
            return effect;
        }

        // Fire and glow up the stem, the same three parts the torch uses.
        internal static GameObject Flames( Transform node, BladeShape blade, Transform burny, string name )
        {
            int layer = node.gameObject.layer;
            var effect = new GameObject( name ) { layer = layer };
            effect.SetActive( false );
            effect.transform.SetParent( node, false );

            var flame = burny.Find( "flames" );
            if ( flame )
            {
                var system = OnBlade( flame, effect.transform, blade, layer );
                var main = system.main;
                main.startSizeMultiplier *= FlameSize;
                // Flames keep their colour but become more transparent; glow is treated the same
                // way below.
                main.startColor = Dim( main.startColor, FlameAlpha );
                var emission = system.emission;
                emission.rateOverTimeMultiplier *= FlameRate;
                var lift = system.velocityOverLifetime;
                // Scales the upward speed of the flames to suit a short blade.
                lift.yMultiplier *= FlameRise;
            }
            var glow = burny.Find( "fx_Torch_Basic" );
            if ( glow )
            {
                var system = OnBlade( glow, effect.transform, blade, layer );
                var main = system.main;
                main.startSizeMultiplier *= GlowSize;
                main.startColor = Dim( main.startColor, GlowAlpha );
                var emission = system.emission;
                emission.rateOverTimeMultiplier *= GlowRate;
            }

            // The flame effect's light uses FrostLight as its share.
            Lamp( burny.Find( "Point light" ), effect.transform, blade, layer, FrostLight );

            effect.SetActive( true );
            return effect;
        }

        // An effect laid along the blade itself: the prefab's emitter shape is
        // replaced by the blade's own strip, emitting from its triangles.
        private static ParticleSystem OnBlade( Transform part, Transform root, BladeShape blade, int layer )
        {
            // The clone is parented under the effect and its transform is reset, so the emitter
            // lines up with the blade node's local space.
            var go = Object.Instantiate( part.gameObject, root, false );
            go.name = part.name;
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;
            foreach ( var child in go.GetComponentsInChildren<Transform>( true ) )
                child.gameObject.layer = layer;
            go.SetActive( true );
            var system = go.GetComponent<ParticleSystem>();
            var main = system.main;
            // A looping emitter starts already full when activated, while a one-shot emitter does
            // not.
            main.prewarm = main.loop;
            var shape = system.shape;
            shape.shapeType = ParticleSystemShapeType.Mesh;
            shape.meshShapeType = ParticleSystemMeshShapeType.Triangle;
            // Every effect laid on the blade shares the same cached strip mesh.
            shape.mesh = Strip( blade );
            // The shape's own offsets are cleared so the strip sits exactly on the blade.
            shape.position = Vector3.zero;
            shape.rotation = Vector3.zero;
            shape.scale = Vector3.one;
            shape.normalOffset = 0f;
            return system;
        }

        // Suspended where the steel carries most of its length, so the light
        // plays down the whole edge instead of from one point in the middle.
        private static void Lamp( Transform part, Transform root, BladeShape blade, int layer, float share )
        {
            if ( !part )
                return;
            var go = Object.Instantiate( part.gameObject, root, false );
            go.name = part.name;
            go.layer = layer;
            // Placed at the halfway point of the spine's parameter, which lies at mid-length once
            // the slices are even.
            go.transform.localPosition = At( blade.Spine, blade.Half, .5f, out _ );
            go.transform.localScale = Vector3.one;
            go.SetActive( true );
            // The prefab was lit for a torch twenty times this size.
            foreach ( var light in go.GetComponentsInChildren<Light>( true ) )
            {
                // Range and intensity are scaled by the same share; for example, .5 × 1.3 gives
                // .65.
                light.range *= share;
                light.intensity *= share;
            }
        }

        private static ParticleSystem.MinMaxGradient Dim( ParticleSystem.MinMaxGradient g, float k )
        {
            // Colours keep their RGB and have only alpha multiplied; for example, an alpha of .8
            // with k .35 gives .28.
            Color C( Color c ) => new Color( c.r, c.g, c.b, c.a * k );
            Gradient G( Gradient from )
            {
                if ( from == null )
                    return null;
                var keys = from.alphaKeys;
                for ( int i = 0; i < keys.Length; i++ )
                    keys[i].alpha *= k;
                // A new gradient is returned with the original colour keys, mode and dimmed alpha
                // keys.
                var dimmed = new Gradient { mode = from.mode };
                dimmed.SetKeys( from.colorKeys, keys );
                return dimmed;
            }
            switch ( g.mode )
            {
                case ParticleSystemGradientMode.Color:
                    return new ParticleSystem.MinMaxGradient( C( g.color ) );
                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient( C( g.colorMin ), C( g.colorMax ) );
                case ParticleSystemGradientMode.TwoGradients:
                    return new ParticleSystem.MinMaxGradient( G( g.gradientMin ), G( g.gradientMax ) );
                // All other modes, such as a single gradient or random colour, go through the
                // gradient path and keep their original mode.
                default:
                    return new ParticleSystem.MinMaxGradient( G( g.gradient ) ) { mode = g.mode };
            }
        }
    }
}
