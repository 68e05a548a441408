/*
 * Immutable input holding the database file path and verify flag. The constructor rejects null,
 * empty or whitespace-only paths with ArgumentException.
 */
using System;

namespace RENRIVAN.DbMigration.Application
{
    public class Request
    {
        public string Path { get; }        
        public bool DoVerify { get;}
        public Request(string path, bool doVerify = false)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("Path can not be null or empty!");
            }
            Path = path;
            DoVerify = doVerify;            
        }
    }
}
