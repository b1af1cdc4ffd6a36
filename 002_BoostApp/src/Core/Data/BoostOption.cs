/*
 * Defines a stored option as a parameter name and value pair keyed by sequence number, with both
 * fields required and length-limited.
 */
using System.ComponentModel.DataAnnotations;

namespace Boost.App.Core.Data
{
    public class BoostOption
    {
        [Key]
        public int SeqNum { get; set; }
        [Required, MaxLength(50)]
        public string Parameter { get; set; }
        [Required, MaxLength(64)]
        public string Value { get; set; }

        public BoostOption() { }
    }
}
