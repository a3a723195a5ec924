namespace ComicDesk
{
    /// <summary>
    /// One beat of a comic story: how long it lasts, each figure's pose and prop, who speaks and
    /// what, and whether it holds until the hero is dragged to the guest.
    /// </summary>
    internal sealed class ComicFrame
    {
        internal readonly double Seconds;
        internal readonly string Hero, Guest, Second;
        internal readonly string HeroProp, GuestProp, SecondProp;
        /// <summary>"hero", "primary" (the guest) or "secondary" (the second figure).</summary>
        internal readonly string Speaker;
        internal readonly string Text;
        internal readonly bool WaitForApproach;

        internal ComicFrame(double seconds, string hero, string guest, string second, string heroProp,
            string guestProp, string secondProp, string speaker, string text, bool waitForApproach)
        {
            Seconds = seconds; Hero = hero; Guest = guest; Second = second;
            HeroProp = heroProp; GuestProp = guestProp; SecondProp = secondProp;
            Speaker = speaker; Text = text; WaitForApproach = waitForApproach;
        }
    }

    /// <summary>
    /// A visit told in a child and an adult version. The cafe story also brings a second figure
    /// and has a follow-up pair of versions for the visit after it was first told.
    /// </summary>
    internal sealed class ComicStory
    {
        internal readonly string Id, Title, Note, Guest, Credit, Second;
        readonly ComicFrame[] childBeats, adultBeats, childFollowUp, adultFollowUp;

        internal ComicStory(string id, string title, string note, string guest, string credit,
            ComicFrame[] childBeats, ComicFrame[] adultBeats, string second, ComicFrame[] childFollowUp,
            ComicFrame[] adultFollowUp)
        {
            Id = id; Title = title; Note = note; Guest = guest; Credit = credit; Second = second;
            this.childBeats = childBeats; this.adultBeats = adultBeats;
            this.childFollowUp = childFollowUp; this.adultFollowUp = adultFollowUp;
        }

        /// <summary>
        /// The beats for the current age. A story without a follow-up tells its first version on
        /// every visit.
        /// </summary>
        internal ComicFrame[] Beats(bool child, bool followUp)
        {
            ComicFrame[] next = child ? childFollowUp : adultFollowUp;
            if (followUp && next != null) return next;
            return child ? childBeats : adultBeats;
        }
    }
}
