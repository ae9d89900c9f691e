/*
 * Data holder for one capture channel's meter reading, pairing the channel index with its level on
 * a 0 to 100 scale.
 */
namespace SoundLibrary
{
    public class InfoChannel
    {
        private int _volumen;
        public int volumen
        {
            get { return this._volumen; }
            set { this._volumen = value; }
        }

        private int _channel;
        public int channel
        {
            get { return this._channel; }
            set { this._channel = value; }
        }
    }
}
