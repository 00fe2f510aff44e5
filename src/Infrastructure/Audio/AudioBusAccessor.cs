namespace WerWirdMillionaer.Infrastructure.Audio
{
    public static class AudioBusAccessor
    {
        private static AudioBus _bus;

        public static void Set(AudioBus bus)
        {
            _bus = bus ?? throw new System.ArgumentNullException(nameof(bus));
        }

        /// <summary>
        /// Gibt die aktuell registrierte AudioBus zurück oder wirft InvalidOperationException, wenn nicht gesetzt.
        /// </summary>
        public static AudioBus Get()
        {
            if (_bus == null)
            {
                throw new System.InvalidOperationException("AudioBusAccessor: AudioBus was not initialized. Call AudioBusAccessor.Set(...) at startup.");
            }
            return _bus;
        }

        /// <summary>
        /// Gibt die AudioBus zurück oder null, wenn nicht gesetzt (kein Exception).
        /// </summary>
        public static AudioBus TryGet()
        {
            return _bus;
        }
    }
}
