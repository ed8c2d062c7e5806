/*
 * Carries bot data between players through Fusion: DoppelData wraps a byte array for Fusion's
 * serializer, and DoppelMessage reads one back from a received message and hands it, with its
 * sender, to NetBots.Receive.
 */
namespace ValvaRel.Bots
{
    public class DoppelData : LabFusion.Network.Serialization.INetSerializable
    {
        public byte[] bytes;
        public int? GetSize() => (bytes != null ? bytes.Length : 0) + 8;

        public void Serialize(LabFusion.Network.Serialization.INetSerializer serializer)
        {
            serializer.SerializeValue(ref bytes);
        }
    }

    // only used when Fusion (LabFusion) is loaded: hands bot data from another player to NetBots
    public class DoppelMessage : LabFusion.SDK.Modules.ModuleMessageHandler
    {
        protected override void OnHandleMessage(LabFusion.Network.ReceivedMessage received)
        {
            // A message with no sender is dropped, since NetBots.Receive is given the sender's
            // value.
            if (!received.Sender.HasValue) return;
            var data = received.ReadData<DoppelData>();
            NetBots.Receive(received.Sender.Value, data.bytes);
        }
    }
}
