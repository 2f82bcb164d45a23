/*
 * Holds per-face, per-layer text labels for slab top/bottom and wall exterior/interior rebar, each
 * with its own enable flag. It also holds a face-swap switch and two numeric thresholds, PerpDot
 * and PrimaryHalfAngleDeg.
 */
namespace PelveRio.RebarNumbering.Models
{
    public class RebarSideOptions
    {
        public RebarScope Scope;
        public RebarSideMode Mode;

        public string SlabTop1 = "T1", SlabTop2 = "T2", SlabBot1 = "B1", SlabBot2 = "B2";
        public string WallExt1 = "EF1", WallExt2 = "EF2", WallInt1 = "IF1", WallInt2 = "IF2";
        public bool EnSlabTop1 = true, EnSlabTop2 = true, EnSlabBot1 = true, EnSlabBot2 = true;
        public bool EnWallExt1 = true, EnWallExt2 = true, EnWallInt1 = true, EnWallInt2 = true;
        public bool SwapWallFaces;                 // swap which wall side is exterior/interior

        public double PerpDot = 0.5;

        public double PrimaryHalfAngleDeg = 45.0;

        /// <summary>
        /// Layer 1 selects the first-layer label, and any other layer value, 0 or 3 included,
        /// selects the second. A disabled label or an unlisted face returns null. For example, Top,
        /// layer 2 with EnSlabTop2 false gives null.
        /// </summary>
        public string LabelFor(RebarFace face, int layer)
        {
            switch (face)
            {
                case RebarFace.Top:      return layer == 1 ? (EnSlabTop1 ? SlabTop1 : null) : (EnSlabTop2 ? SlabTop2 : null);
                case RebarFace.Bottom:   return layer == 1 ? (EnSlabBot1 ? SlabBot1 : null) : (EnSlabBot2 ? SlabBot2 : null);
                case RebarFace.Exterior: return layer == 1 ? (EnWallExt1 ? WallExt1 : null) : (EnWallExt2 ? WallExt2 : null);
                case RebarFace.Interior: return layer == 1 ? (EnWallInt1 ? WallInt1 : null) : (EnWallInt2 ? WallInt2 : null);
                default: return null;
            }
        }
    }
}
