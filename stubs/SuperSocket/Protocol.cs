// Stand-in for SuperSocket 1.6 (SuperSocket.SocketBase.Protocol and SuperSocket.Facility.Protocol):
// requests and the receive filters that cut them out of the bytes a session reads.
using System.Collections.Generic;
using SuperSocket.Common;
using SuperSocket.SocketBase.Protocol;

namespace SuperSocket.SocketBase.Protocol
{
    public interface IRequestInfo
    {
        string Key { get; }
    }

    public class StringRequestInfo : IRequestInfo
    {
        public StringRequestInfo(string key, string body, string[] parameters)
        {
            Key = key;
            Body = body;
            Parameters = parameters;
        }

        public string Key { get; private set; }
        public string Body { get; private set; }
        public string[] Parameters { get; private set; }
    }

    /// <summary>
    /// Filter here returns every request completed by one read as a list; SuperSocket's Filter
    /// returns a single request and reports the bytes left over through an out parameter.
    /// </summary>
    public interface IReceiveFilter<TRequestInfo> where TRequestInfo : IRequestInfo
    {
        // Takes the bytes of one read and gives the requests completed by them.
        IList<TRequestInfo> Filter(byte[] read_buffer, int offset, int length);
    }

    public interface IReceiveFilterFactory<TRequestInfo> where TRequestInfo : IRequestInfo
    {
        IReceiveFilter<TRequestInfo> CreateFilter();
    }

    public class DefaultReceiveFilterFactory<TReceiveFilter, TRequestInfo> : IReceiveFilterFactory<TRequestInfo>
        where TReceiveFilter : IReceiveFilter<TRequestInfo>, new()
        where TRequestInfo : IRequestInfo
    {
        public IReceiveFilter<TRequestInfo> CreateFilter()
        {
            return new TReceiveFilter();
        }
    }
}

namespace SuperSocket.Facility.Protocol
{
    public abstract class BeginEndMarkReceiveFilter<TRequestInfo> : IReceiveFilter<TRequestInfo> where TRequestInfo : IRequestInfo
    {
        private readonly byte[] _begin_mark;
        private readonly byte[] _end_mark;
        private readonly List<byte> _pending = new List<byte>();

        protected BeginEndMarkReceiveFilter(byte[] begin_mark, byte[] end_mark)
        {
            _begin_mark = begin_mark;
            _end_mark = end_mark;
        }

        // Called with each whole frame, both marks included.
        protected abstract TRequestInfo ProcessMatchedRequest(byte[] read_buffer, int offset, int length);

        public IList<TRequestInfo> Filter(byte[] read_buffer, int offset, int length)
        {
            List<TRequestInfo> _requests = new List<TRequestInfo>();
            for (int i = offset; i < offset + length; i++)
                _pending.Add(read_buffer[i]);

            while (true)
            {
                byte[] _data = _pending.ToArray();
                int _begin = ByteSearch.IndexOf(_data, _begin_mark, 0);
                if (_begin < 0)
                {
                    // Bytes before a begin mark are no frame; keep only what may start one.
                    int _keep = System.Math.Min(_data.Length, _begin_mark.Length - 1);
                    _pending.RemoveRange(0, _data.Length - _keep);
                    break;
                }

                int _end = ByteSearch.IndexOf(_data, _end_mark, _begin + _begin_mark.Length);
                if (_end < 0)
                {
                    // A partial frame waits for the rest.
                    _pending.RemoveRange(0, _begin);
                    break;
                }

                int _frame_end = _end + _end_mark.Length;
                _requests.Add(ProcessMatchedRequest(_data, _begin, _frame_end - _begin));
                _pending.RemoveRange(0, _frame_end);
            }

            return _requests;
        }
    }
}
