// Stand-in for the game's PartResource and PartResourceList: the resources a part holds.
using System.Collections;
using System.Collections.Generic;

public class PartResource
{
    public string resourceName;
    public double amount;
    public double maxAmount;

    // Tonnes per unit of the stock resources the parts carry; a resource not listed weighs nothing.
    private static readonly Dictionary<string, double> Densities = new Dictionary<string, double>
    {
        { "SolidFuel", 0.0075 },
        { "LiquidFuel", 0.005 },
        { "Oxidizer", 0.005 },
        { "MonoPropellant", 0.004 },
        { "XenonGas", 0.0001 },
        { "IntakeAir", 0.005 },
        { "Ore", 0.01 },
    };

    public static double Density(string name)
    {
        double density;
        return name != null && Densities.TryGetValue(name, out density) ? density : 0d;
    }

    public double mass => amount * Density(resourceName);
}

public class PartResourceList : IEnumerable<PartResource>
{
    private readonly List<PartResource> resources = new List<PartResource>();

    // Null when the part holds no resource of that name.
    public PartResource this[string name] => resources.Find(r => r.resourceName == name);

    public PartResource Add(string name, double amount, double maxAmount)
    {
        PartResource resource = new PartResource { resourceName = name, amount = amount, maxAmount = maxAmount };
        resources.Add(resource);
        return resource;
    }

    public IEnumerator<PartResource> GetEnumerator()
    {
        return resources.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return resources.GetEnumerator();
    }
}
