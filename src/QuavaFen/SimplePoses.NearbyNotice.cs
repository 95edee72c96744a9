/*
 * Reports a notice as due within three units of distance, until Shown is called.
 */
namespace QuavaFen
{
    internal sealed class NearbyNotice
    {
        private bool _announced;
        public bool Due(double now, float distance) { return distance <= 3f && !_announced; }
        public void Shown(double now) { _announced = true; }
    }
}
