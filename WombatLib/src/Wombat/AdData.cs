/*
 * Holds one ad response and hands it back to the code that asked for it. The error constructor
 * builds a Fallback result with no requester. The requester constructor starts as Unknown, and
 * Finish or FinishAndFallback later passes the object to that requester's callback, so only
 * objects built with a requester can be finished.
 */
using System;
namespace Wombat
{
    class AdData
    {
         internal String ClickUrl;
         internal String ImageUrl;
         internal ResponseType ResponseType;
         internal String MarketId;
         internal String ErrorMessage;
         internal Action<AdData> Requestor;

        internal AdData(String error)
        {
            this.ErrorMessage = error;
            this.ResponseType = Wombat.ResponseType.Fallback;
        }

        internal AdData(Action<AdData> requestor)
        {
            this.Requestor = requestor;
            this.ResponseType = Wombat.ResponseType.Unknown;
        }

        internal void Finish()
        {
            Requestor.Invoke(this);
        }
        internal void FinishAndFallback()
        {
            this.FinishAndFallback("Could not retrieve ad");
        }

        /// <summary>
        /// Marks the response as Fallback with the given message before invoking the callback, so
        /// the receiver sees the final state.
        /// </summary>
        internal void FinishAndFallback(String error)
        {
            this.ErrorMessage = error;
            this.ResponseType = Wombat.ResponseType.Fallback;
            Requestor.Invoke(this);
        }

    }
}
