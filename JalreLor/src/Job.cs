/*
 * Holds one job's fingerprint, status, message and UTC creation time.
 */
using System;

namespace JalreLor {
    public class Job { public string fingerprint, status, message; public DateTime created = DateTime.UtcNow; }
}
