namespace CylaLia.WebAPI.Model.BusinessItem
{
    /// Header values read and written as typed values (BusinessValue) instead of dynamic ones.
    public class BusinessHeader : BusinessProperties
    {
        public new BusinessValue this[string name]
        {
            get => new BusinessValue(GetValueObject(name));
            set => SetValue(name, value.Value);
        }

        /// The values as a header (a copy).
        public static BusinessHeader From(BusinessProperties values)
        {
            var header = new BusinessHeader();
            if (values != null) header.AddRange(values);
            return header;
        }
    }
}
