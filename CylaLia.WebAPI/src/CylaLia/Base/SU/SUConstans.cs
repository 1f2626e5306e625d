namespace CylaLia.Base.SU
{
    public static class SUConstans
    {
        /// Longest business partner code a storage unit can carry (the ERP's CardCode length).
        public const int SUCardCodeLength = 15;
    }
}
