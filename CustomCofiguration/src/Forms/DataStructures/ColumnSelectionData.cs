/*
 * Holds one column's name, description and two flags, Display and Search, all set through the
 * constructor and changeable afterwards.
 */
namespace CustomCofiguration.Forms.DataStructures {
    public class ColumnSelectionData {
        public ColumnSelectionData(string name, string desc, bool disp, bool search) {
            Name = name;
            Description = desc;
            Display = disp;
            Search = search;
        }

        public string Name { get; set; }
        public string Description { get; set; }
        public bool Display { get; set; }
        public bool Search { get; set; }
    }
}
