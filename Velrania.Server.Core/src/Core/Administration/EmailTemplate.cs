/*
 * Holds one email template: an id, a subject and a body. There is no constructor, so all three
 * start as null.
 */
namespace Velrania.Server.Core.Administration
{
    public class EmailTemplate
    {
        /// <summary>
        /// The template id, as the template may be different for different situations
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// The subject of the email
        /// </summary>
        public string Subject { get; set; }

        /// <summary>
        /// The body of the email
        /// </summary>
        public string Body { get; set; }
    }
}
