// Stand-in for Lethal Company (the game's own classes): the ghost girl, an enemy only her haunted player sees.
public class DressGirlAI : EnemyAI
{
}
