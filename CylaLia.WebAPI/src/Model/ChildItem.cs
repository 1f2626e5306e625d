/*
 * Wraps a Properties list so one row's values are read and written by name.
 */
namespace CylaLia.WebAPI.Model
{
  public class ChildItem
    {

        private Properties _props;

        public Properties Properties
        {
            get { return _props; }
            set
            {
                _props = value;
            }
        }

        /// <summary>
        /// Needs Properties set first, then delegates to its case-insensitive lookup.
        /// </summary>
        public  string this[string key]
        {
            get
            {
                return _props[key];
            }
            set
            {
                _props[key] = value;
            }
        }

    }
}
