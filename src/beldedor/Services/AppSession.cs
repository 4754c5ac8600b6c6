/*
 * Holds the signed-in user, or null when no one is signed in.
 */
using beldedor.Models;

namespace beldedor.Services
{
    public class AppSession
    {
        public User? CurrentUser { get; set; }
    }
}
