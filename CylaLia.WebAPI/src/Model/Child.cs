/*
 * Pairs an integer type with a ChildItems instance.
 */
namespace CylaLia.WebAPI.Model {

	public class Child {
		public int Type { get; set; }
		/// <summary>
		/// A public field, created with each Child, so it starts non-null.
		/// </summary>
		public ChildItems Properties = new ChildItems();
	}
}
