/*
 * Keeps a static map from customer id to chat name. Setting an id again replaces its name, and
 * unknown ids read back as null.
 */
using System.Collections.Generic;

namespace TallaVex
{
    public static class CustomerChatNames
    {
        private static Dictionary<int, string> chatNames = new Dictionary<int, string>();

        public static void SetChatName(int customerId, string name)
        {
            chatNames[customerId] = name;
        }

        public static string GetChatName(int customerId)
        {
            return chatNames.TryGetValue(customerId, out string name) ? name : null;
        }
    }
}
