// The example's scene for each test, the purchase of a timed effect, and the pack's flags cleared after it.
using System;
using TestEffectPack;
using WarpWorld.CrowdControl;
using Xunit;

public abstract class PackTest : IDisposable
{
    protected readonly Scene scene = Scene.Build();
    protected PlayerController Player => scene.Player;

    /// <summary>Buys a timed effect and runs the given number of frames after it started.</summary>
    protected CCEffectInstance Start(string id, int frames = 150)
    {
        CCEffectInstance purchase = scene.Host.Buy(id);
        while (!purchase.Running && !purchase.Done) scene.Frame();
        for (int i = 0; i < frames && purchase.Running; i++) scene.Frame();
        Assert.True(purchase.Running, id + " is not running");
        return purchase;
    }

    /// <summary>Runs frames until the purchase is done.</summary>
    protected void RunOut(CCEffectInstance purchase)
    {
        while (!purchase.Done) scene.Frame();
    }

    public void Dispose()
    {
        Base.giantEnemies = Base.tinyEnemies = Base.invin = Base.invinE = Base.invert = false;
        Base.veeringBullets = Base.shiftingBullets = Base.fastBullets = Base.slowBullets = false;
        Base.fastRolls = Base.slowRolls = Base.disableRolls = false;
        Base.shift = 0;
    }
}
