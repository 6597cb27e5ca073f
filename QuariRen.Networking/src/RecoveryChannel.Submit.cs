using Crystal = QuariRen.Core;

namespace QuariRen.Networking
{
    public sealed partial class RecoveryChannel
    {
        private long submitted;
        /// <summary>
        /// A command may go out only while input is open, for this match and epoch, with a sequence
        /// above every one already submitted on this channel.
        /// </summary>
        public bool CanSubmit(Crystal.CommandRequest request)=>InputReady&&request!=null&&request.MatchUid==expectedStamp.MatchUid&&request.Epoch==expectedStamp.Epoch&&request.Sequence>submitted;
        /// <summary>
        /// Records the sequence as submitted and returns the request's canonical command frame. Null
        /// means refused, and then nothing is recorded.
        /// </summary>
        public byte[] RecordSubmitted(Crystal.CommandRequest request){if(!CanSubmit(request)||!CommandIngress.TryEncode(request,out var encoded))return null;submitted=request.Sequence;return encoded;}
        /// <summary>
        /// Same key rules as the gameplay feed: this match, kind 1..3, a positive id.
        /// </summary>
        private void Key(BoundedJson.Value value){value.Closed("matchUid","kind","id","isValid");value.At("isValid").Is(true);value.At("matchUid").Is(expectedStamp.MatchUid);value.At("kind").Integer(1,3);value.At("id").Integer(1,9007199254740991);}
    }
}
