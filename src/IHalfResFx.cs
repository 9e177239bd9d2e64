using UnityEngine;
using UnityEngine.Rendering;

namespace ProceduralPyrotechnics
{
    /// <summary>
    /// Implemented by volumetric FX that draw at half resolution into a shared CommandBuffer.
    /// SortCenter is used to depth-sort multiple FX inside one buffer.
    /// </summary>
    public interface IHalfResFx
    {
        /// <summary>Record this FX's commands into the supplied CommandBuffer.</summary>
        void DrawHalfRes(CommandBuffer cmd);
        /// <summary>
        /// World-space point used to order this FX against others recorded into the same buffer.
        /// </summary>
        Vector3 SortCenter { get; }
    }
}
