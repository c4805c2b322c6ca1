/*
 * Describes one reminder: when it fires, its title and text, and a badge count; title and text
 * must be set at creation.
 */
using System;

namespace PTM2.Models
{
    public class Reminder
    {
        public DateTime EventTime { get; set; }
        public required string Title { get; set; }
        public required string Text { get; set; }
        public int Badge { get; set; }

    }
}
