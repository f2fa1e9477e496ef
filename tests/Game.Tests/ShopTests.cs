using System.Linq;
using Pirateers;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class ShopTests
    {
        static PirateersSessionState Harbour()
        {
            Start.Gameplay.Start();
            PlayerLoop.Run(3);
            return PirateersSessionState.Current;
        }

        [Fact]
        public void EveryKindOnSaleStandsOnTheQuayAfterRestock()
        {
            PirateersSessionState session = Harbour();
            PlayerLoop.Run(2);
            PirateersItem[] goods = PirateersItem.Live.Where(i => i.merchandise.value).ToArray();
            Assert.Equal(17, session.Shop.stock.Length);
            Assert.Equal(session.Shop.stock.Select(d => d.kind).OrderBy(k => k), goods.Select(i => i.definition.kind).Distinct().OrderBy(k => k));
            Assert.Equal(4, goods.Count(i => i.definition.kind == PirateersItemKind.Cannon));
            Assert.All(goods, i => Assert.InRange(i.transform.position.y, .85f, 1.5f));
        }
    }
}
