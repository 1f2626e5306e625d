namespace CylaLia.WebAPI.Model {

	/// <summary>
	/// Model class for Customer class
	/// </summary>
	public class Customer {

		/// <summary>
		/// CardCode and CardName are plain auto-properties with no validation, so either may be
		/// null.
		/// </summary>
		public string CardCode { get; set; }

		public string CardName { get; set; }
	}
}
