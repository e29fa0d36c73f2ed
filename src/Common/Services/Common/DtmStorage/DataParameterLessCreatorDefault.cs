using System;

namespace ATV71Dtm.Services.Common.Common.DtmStorage
{
    /// <summary>Creates the data of a DTM storage entry the first time it is asked for.</summary>
    public class DataParameterLessCreatorDefault
    {
        private readonly Func<object> create;

        public DataParameterLessCreatorDefault(Func<object> create)
        {
            this.create = create;
        }

        public object Create()
        {
            return create();
        }
    }
}
