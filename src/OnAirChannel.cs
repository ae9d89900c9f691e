/*
 * Data holder telling whether one capture channel's level is above its calibrated threshold, with
 * the channel index it belongs to.
 */
namespace SoundLibrary
{
    public class OnAirChannel
    {
        private bool _state;
        public bool state
        {
            get { return this._state; }
            set { this._state = value; }
        }

        private int _channel;
        public int channel
        {
            get { return this._channel; }
            set { this._channel = value; }
        }
    }
}
