// The example's scene for each test, and the pack's flags cleared after it.
using System;
using TestEffectPack;

public abstract class PackTest : IDisposable
{
    protected readonly Scene scene = Scene.Build();
    protected PlayerController Player => scene.Player;

    public void Dispose()
    {
        Base.giantEnemies = Base.tinyEnemies = Base.invin = Base.invinE = Base.invert = false;
        Base.veeringBullets = Base.shiftingBullets = Base.fastBullets = Base.slowBullets = false;
        Base.fastRolls = Base.slowRolls = Base.disableRolls = false;
        Base.shift = 0;
    }
}
