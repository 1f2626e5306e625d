using System;
using Newtonsoft.Json.Serialization;

namespace CylaLia.WebAPI.Model.DynamicObject
{
    /// <summary>
    /// JSON contract resolver for the dynamic model objects: a dynamic object is written with its
    /// dynamic members only, not with the public properties of the class that carries them.
    /// </summary>
    public class DynamicObjectContractResolver : DefaultContractResolver
    {
        protected override JsonDynamicContract CreateDynamicContract(Type objectType)
        {
            var contract = base.CreateDynamicContract(objectType);
            contract.Properties.Clear();
            return contract;
        }
    }
}
