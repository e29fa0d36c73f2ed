using System;
using System.Collections.Generic;
using ParametersManager.Valorizations.Parameters;
using DD.SysDev.Architecture;
using DD.ProtMgr.Architecture;

namespace ATV71Dtm.Drive.DeviceServices.Common.Modbus.src.Connect
{
    /// <summary>
    /// Fixed-capacity set of parameters with their Modbus addresses for cyclic updates; the
    /// parameters and addresses arrays are rebuilt from the dictionary on every change, so index i
    /// of one matches index i of the other.
    /// </summary>
    public abstract class UpdateGroup
    {
        #region protected fields

        protected UInt16[] addresses;
        protected IParameter[] parameters;
        protected Dictionary<IParameter, UInt16> dicoAddresses;
        private IDeviceBrick changeOwner = null;

        #endregion





        #region Readonly & Static Fields

        protected IProtocolsManagerPort protocolsManager;

        #endregion

        #region Fields

        private readonly int maxSize;

        #endregion



        #region Public Methods

        public abstract bool AddOneParam(IParameter paramToAdd, UInt16 address);

        public abstract void ClearAllParams();

        public abstract bool RemoveOneParam(IParameter paramToRemove);

        /// <summary>
        /// serialize data and send to equipment
        /// </summary>
        /// <returns></returns>
        public abstract RefreshResult PerformOnUpdateStep();

        /// <summary>
        /// sets up the communication
        /// <remarks>
        /// Must be called before <see cref="PerformOnUpdateStep"/> method
        /// </remarks>
        /// </summary>
        /// <returns><c>true</c> if connection can be done, else <c>false</c></returns>
        public abstract bool Connect();

        /// <summary>
        /// close the communication nicely.
        /// <remarks>
        /// Must be called in a finally block
        /// </remarks>
        /// </summary>
        /// <returns><c>true</c> if every thing went fine, else <c>false</c></returns>
        public abstract bool Disconnect();
        #endregion


        #region Properties

        public int Count
        {
            // Locked so the count is read consistently with Fill, which changes the dictionary
            // under the same lock.
            get { int count = 0; lock (this) { count = dicoAddresses.Count; } return count; }
        }

        public IParameter[] Parameters
        {
            get { return parameters; }
        }

        #endregion


        #region Constructor
        public UpdateGroup(int maxSize, IProtocolsManagerPort protocolsManager, IDeviceBrick owner)
        {
            // Both arrays start at maxSize but are rebuilt to the actual count on the first
            // change, so before that they hold nulls and zeros.
            addresses = new UInt16[maxSize];
            parameters = new IParameter[maxSize];
            dicoAddresses = new Dictionary<IParameter, UInt16>(maxSize);
            this.maxSize = maxSize;
            this.protocolsManager = protocolsManager;
            changeOwner = owner;
        }
        #endregion

        protected void Clear()
        {
            dicoAddresses.Clear();
            // Replaced by empty arrays, not nulled, so callers looping over Parameters see zero
            // items.
            parameters = new IParameter[0];
            addresses = new UInt16[0];
        }
        /// <summary>
        /// Rebuilds the arrays.
        /// </summary>
        /// <remarks>
        /// Rebuilds the arrays <see cref="addresses"/> and <see cref="parameters"/>. This method must be called within a lock (this) block<br />
        /// in order to be sure that <see cref="Count"/> will remain the same untill the end of the block.<br />
        /// </remarks>
        private void RebuildArrays()
        {
            int count = dicoAddresses.Count;

            parameters = new IParameter[count];
            addresses = new UInt16[count];
            int i = 0;
            foreach (KeyValuePair<IParameter, UInt16> kvp in dicoAddresses)
            {
                parameters[i] = kvp.Key;
                addresses[i] = kvp.Value;
                i++;
            }
        }

        /// <summary>
        /// Arrays are rebuilt only when something was removed.
        /// </summary>
        protected bool RemoveOneParamIfPossible(IParameter paramToRemove)
        {
            bool removed = dicoAddresses.Remove(paramToRemove);
            if (removed)
            {
                RebuildArrays();
            }
            return removed;
        }


        /// <summary>
        /// Refuses to add once the group holds maxSize entries; adding a parameter already present
        /// makes Dictionary.Add throw.
        /// </summary>
        protected bool AddOneParameterIfPossible(IParameter paramToAdd, UInt16 address)
        {
            bool added = false;
            if (Count < maxSize)
            {
                added = true;
                dicoAddresses.Add(paramToAdd, address);
                RebuildArrays();
            }
            return added;
        }





        /// <summary>
        /// A parameter being edited keeps its value, so a cyclic update does not overwrite what the
        /// user is typing.
        /// </summary>
        protected void ChangeParamValue(IParameter paramToChange, UInt16 newValue)
        {
            ParametersManager.Valorizations.Attributes.IAttribute attrEditing = paramToChange.GetAttribute("editing");
            bool editing = attrEditing.AsBoolean();
            if (!editing)
            {
                ParametersManager.Valorizations.Attributes.IAttribute valueAttribute = paramToChange.GetAttribute("Value");
                valueAttribute.ChangeFrom(changeOwner, newValue);
            }
        }

        /// <summary>
        /// Fills with parameter taken from enumerator
        /// </summary>
        /// <param name="paramsToAdd"></param>
        /// <returns>the number of params that has been taken from enumerator</returns>
        public int Fill(IEnumerator<IParameter> paramsToAdd)
        {
            ParametersManager.Valorizations.Attributes.UInt16Attribute addrDescAtt = null;
            IParameter currentParam = null;
            int currentIndex = 0;
            UInt16 mbaddress = 0;

            lock (this)
            {
                do
                {
                    currentParam = paramsToAdd.Current;
                    addrDescAtt = (ParametersManager.Valorizations.Attributes.UInt16Attribute)currentParam.GetAttribute("mbAddress");
                    mbaddress = addrDescAtt.Value;
                    // Entries already in the group count against maxSize; a duplicate parameter
                    // makes Add throw.
                    dicoAddresses.Add(currentParam, mbaddress);
                    currentIndex++;
                } while (dicoAddresses.Count < maxSize && paramsToAdd.MoveNext());

                RebuildArrays();
            }

            return currentIndex;
        }
    }

}
