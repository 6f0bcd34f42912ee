namespace TALK
{
    // The platform's audio player, resolved through XLabs' Resolver.
    public interface IAudio
    {
        void PlayWavFile(string fileName);
    }
}
