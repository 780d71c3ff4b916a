/*
 * Carries an input event's hash, name and numeric type, plus a value record whose Type string
 * travels beside an optional number or text.
 */
using System;

namespace CyvaNia.Shared
{
    public class InputEventDto
    {
        public ulong Hash { get; set; }
        public string Name { get; set; } = "";
        public uint EventType { get; set; }
    }

    public class InputEventValueDto
    {
        public ulong Hash { get; set; }
        public string Type { get; set; } = "";
        /// <summary>
        /// Number and Text are both nullable, so a value may carry either one, both or neither.
        /// </summary>
        public double? Number { get; set; }
        public string? Text { get; set; }
    }
}
