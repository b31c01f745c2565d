namespace Velrania.Runtime
{    
    /// <summary>
    /// Interface that identifies dashboard elements that have accent functionality.
    /// </summary>
    public interface IAccentElement
    {
        /// <summary>
        /// Gets or sets a value indicating whether selection (in the form of accent) must occur.
        /// </summary>
        /// <value><c>true</c> if accent is set; otherwise, <c>false</c>.</value>
        bool Accent { get; set; }
    }
}
