using Privobex.Diagnostics;

namespace Privobex.ProGet.Diagnostics;

partial class SubscriptionMessenger
{
    partial class Subscription
    {
        private readonly List<IMessage> messages = [];

        /// <summary>
        /// When the subscription was created or last read.
        /// </summary>
        public DateTime LastUsed { get; private set; } = DateTime.UtcNow;
    }
}
