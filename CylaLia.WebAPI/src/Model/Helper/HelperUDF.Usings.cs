using CylaLia.BaseLayer.DI;
using CylaLia.Base.UDF;
using CylaLia.Base.Extensions;
using CylaLia.Connection;
using CylaLia.Base.SU;
using System.Data.SqlClient;
using CylaLia.Core;
using CylaLia.Core.DI;

namespace CylaLia.WebAPI.Model.Helper
{
    public partial class HelperUDF
    {
    }
}
