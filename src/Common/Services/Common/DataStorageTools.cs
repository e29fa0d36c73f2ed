using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ArchitectureLayer.Architecture;
using ATV71Dtm.Services.Common.Common.DtmStorage;

namespace ATV71Dtm.Services.Common.Common
{
    /// <summary>
    /// Data shared by the services of one kernel (one device project), kept by id for the
    /// kernel's lifetime.
    /// </summary>
    public static class DataStorageTools
    {
        private static readonly ConditionalWeakTable<IKernel, Dictionary<string, object>> storages = new ConditionalWeakTable<IKernel, Dictionary<string, object>>();

        private static Dictionary<string, object> Storage(IKernel kernel)
        {
            return storages.GetValue(kernel, k => new Dictionary<string, object>());
        }

        /// <summary>
        /// Stores the data under its id, replacing any. Stored data is seen by every service of
        /// the kernel, published or not.
        /// </summary>
        public static void _StoreDtmData(IKernel kernel, string id, object data, bool bPublish = false)
        {
            Dictionary<string, object> storage = Storage(kernel);
            lock (storage)
            {
                storage[id] = data;
            }
        }

        /// <summary>The data stored under this id, or null.</summary>
        public static object _GetDtmData(IKernel kernel, string id)
        {
            Dictionary<string, object> storage = Storage(kernel);
            object data;
            lock (storage)
            {
                storage.TryGetValue(id, out data);
            }
            return data;
        }

        /// <summary>The data stored under this id; when there is none, the creator's new data, stored.</summary>
        public static object _GetDtmDataWithCreate(IKernel kernel, string id, DataParameterLessCreatorDefault creator)
        {
            Dictionary<string, object> storage = Storage(kernel);
            lock (storage)
            {
                object data;
                if (!storage.TryGetValue(id, out data) || data == null)
                {
                    data = creator.Create();
                    storage[id] = data;
                }
                return data;
            }
        }

        /// <summary>Removes the data stored under this id; true when there was some.</summary>
        public static bool _RemoveDtmData(IKernel kernel, string id)
        {
            Dictionary<string, object> storage = Storage(kernel);
            lock (storage)
            {
                return storage.Remove(id);
            }
        }
    }
}
