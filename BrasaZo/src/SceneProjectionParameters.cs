/*
 * Sixteen floats of projection input: viewport size and centre, origin, yaw and pitch as cosine
 * and sine pairs, distances, scale, an orthographic value and two pad fields.
 */
namespace BrasaZo
{
    internal struct SceneProjectionParameters
    {
        internal float ViewportWidth;
        internal float ViewportHeight;
        internal float ScreenCenterX;
        internal float ScreenCenterY;
        internal float OriginScreenX;
        internal float OriginScreenY;
        internal float YawCos;
        internal float YawSin;
        internal float PitchCos;
        internal float PitchSin;
        internal float DistanceDip;
        internal float ProjectionDistanceDip;
        internal float Scale;
        internal float Orthographic;
        internal float Pad0;
        internal float Pad1;
    }
}
