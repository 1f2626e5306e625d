/*
 * Declares typed keys for a container line's values: each is a ContainerProperty whose type
 * parameter gives the value's type and whose string argument matches the field's name.
 */
using System.Collections.Generic;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WebAPI.Model
{
    /// The values of a logistics container line: its contained objects and the document place it is recorded for.
    public static class MetadataContainerProps
    {
        /// <summary>
        /// This is the only list-valued key; the others carry plain strings or ints.
        /// </summary>
        public static readonly ContainerProperty<List<SubBusinessItemContainer>> ContainerObject = new ContainerProperty<List<SubBusinessItemContainer>>("ContainerObject");
        public static readonly ContainerProperty<string> Code = new ContainerProperty<string>("Code");
        /// <summary>
        /// ObjectType and DocumentEntry are int-typed while DocumentLine is string-typed, so the
        /// line goes in as text.
        /// </summary>
        public static readonly ContainerProperty<int> ObjectType = new ContainerProperty<int>("ObjectType");
        public static readonly ContainerProperty<int> DocumentEntry = new ContainerProperty<int>("DocumentEntry");
        public static readonly ContainerProperty<string> DocumentLine = new ContainerProperty<string>("DocumentLine");
        public static readonly ContainerProperty<string> PalletCode = new ContainerProperty<string>("PalletCode");
        public static readonly ContainerProperty<string> TrayCode = new ContainerProperty<string>("TrayCode");
    }
}
