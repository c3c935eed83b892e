/*
 * Feeds polled viewer counts into the stream monitor, keeping the peak and a running total that
 * adds only rises, e.g. 10→15→12→20 adds 5 then 8.
 */
using SplitMediaLabs.StreamingSdk;

namespace GoodGame
{
    public class LiveStats : StreamMonitor
    {
        public void SetViewerCount(int viewers)
        {
            _viewers = viewers;
            if (_viewers > _maxViewers)
            {
                _maxViewers = _viewers;
            }
            if (_oldViewers < _viewers)
            {
                _totalViewers += _viewers - _oldViewers;
            }
            _oldViewers = _viewers;
        }

        int _oldViewers;
    }
}
