using Microsoft.Maui.Controls.Internals;

namespace BrideNor
    {

    /// <summary>
    /// Holds cell data
    /// </summary>
    [Preserve (AllMembers = true)]
    public class MDMFieldCellData
        {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="BrideNor.MDMFieldCellData"/> class.
        /// </summary>
        /// <param name="name">Name - Name value</param>
        /// <param name="value">Value - value name</param>
        public MDMFieldCellData(string name, string value)
            {
            Name = name;
            Value = value;
            }
        #endregion

        #region Properties

        /// <summary>
        /// Gets the name of the data cell
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; private set; }
        /// <summary>
        /// Gets the value of the data cell
        /// </summary>
        /// <value>The value.</value>
        public string Value { get; private set; }
        #endregion
        }
    }
