namespace LocalDeposit;

// The world operations the undeposit logic acts on.
internal interface IShipWorld
{
    // Spawns the entry's item on the ship and returns an opaque handle to it.
    object Respawn(LedgerEntry entry);

    // True while the respawned object still exists.
    bool IsAlive(object handle);

    // Removes a respawned object.
    void Despawn(object handle);
}
