/*
 * Turns one 16-bit source word into a boolean state by masking it and comparing the result; the
 * source is keyed by its last path node, like other descriptors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ArchitectureLayer.Architecture;

namespace ATV71Dtm.Drive.DeviceServices.Common.StatesSynchronization
{
    /// <summary>
    /// A boolean state from one 16-bit source: the state is <c>matchedState</c> when
    /// (source &amp; mask) == validation, its opposite otherwise.
    /// </summary>
    public class StateDescriptorUIn16And : StateDescriptor
    {
        private readonly ushort mask;
        private readonly ushort validation;
        private readonly bool matchedState;

        public StateDescriptorUIn16And(string id, string sourceFullPath, string stateFullPath, ushort mask, ushort validation, bool matchedState, IKernel kernel)
            : base(id, stateFullPath, kernel)
        {
            this.mask = mask;
            this.validation = validation;
            this.matchedState = matchedState;
            SetSourceParameterFullPath(sourceFullPath);
        }

        public override object ComputeState(IDictionary<string, object> sourceValues)
        {
            foreach (object value in sourceValues.Values)
            {
                // Convert.ToUInt16 throws for values outside 0 to 65535 and for text that is not a
                // number, so such input ends the computation with an exception.
                ushort source = Convert.ToUInt16(value, CultureInfo.InvariantCulture);
                // Example: mask 0x0008, validation 0x0008, matchedState false; source 0x000C gives
                // 0x000C & 0x0008 = 0x0008, a match, and true == false yields false.
                return ((source & mask) == validation) == matchedState;
            }
            return null;
        }
    }
}
