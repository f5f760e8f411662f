/*
 * Declares a disposable byte port with asynchronous receive and send in the Begin/End pattern. It
 * also exposes a remote endpoint string and a recommended MTU, and can be closed.
 */
using System;

namespace Selnenia.Device.Port {

    public interface ICommunicationPort : IDisposable {

        IAsyncResult BeginReceive(byte[] buffer, int offset, int count, AsyncCallback callback, object context);

        int EndReceive(IAsyncResult ar);

        IAsyncResult BeginSend(byte[] buffer, int offset, int count, AsyncCallback callback, object context);

        int EndSend(IAsyncResult ar);

        string RemoteEndPoint {
            get;
        }

        int RecommendedMtu {
            get;
        }

        void Close();
    }
}
