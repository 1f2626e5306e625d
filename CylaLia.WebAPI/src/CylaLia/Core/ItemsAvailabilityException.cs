using System;
using System.Collections.Generic;
using System.Linq;

namespace CylaLia.Core
{
    /// The stock positions that don't hold the quantity a document asks for, one validation each.
    public class ItemsAvailabilityException : Exception
    {
        public ItemsAvailabilityException(List<ItemAvailabilityValidation> validations)
            : base(string.Join(Environment.NewLine, validations.Select(v => v.Message)))
        {
            Validations = validations;
        }

        public List<ItemAvailabilityValidation> Validations { get; }
    }
}
