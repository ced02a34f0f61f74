/*
 * A plain data record for one rule violation: id, name, time, details, points and count.
 */
using System;

namespace Acars.Rules
{
    public class RuleViolation
    {
        public string Id { get; set; }
        
        public string Name { get; set; }
        
        public DateTime ViolationTime { get; set; }
        
        public string ViolationDetails { get; set; }
        
        public int Points { get; set; }
        
        public int Count { get; set; }
    }
}
