/*
 * Each frame, opens one reused bag window while the single selected thing is a player-controlled
 * colonist wearing apparel with the bag comp, and closes it otherwise.
 */
using Verse;
using RimWorld;

namespace HotbarMod
{
    public class PortableStorageGameComponent : GameComponent
    {
        private PortableStorageWindow window;

        public PortableStorageGameComponent(Game game)
        {
            // Created once per game and reused every time the window opens.
            window = new PortableStorageWindow();
        }

        public override void GameComponentUpdate()
        {
            if (window == null) return;
            Pawn pawn = Find.Selector.SingleSelectedThing as Pawn;
            bool hasBag = pawn != null && pawn.IsColonistPlayerControlled && pawn.apparel?.WornApparel.Any(a => a.GetComp<Comp_PortableStorageBag>() != null) == true;
            if (hasBag && !window.IsOpen)
                Find.WindowStack.Add(window);
            else if (!hasBag && window.IsOpen)
                window.Close(false);
        }
    }
}
