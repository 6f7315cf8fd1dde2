/*
 * Holds the fixed lists of room contents a model can include: Options is the full choice, and
 * Defaults holds five basic items, each of which also appears in Options.
 */
namespace ElviTia;
public static class ModelContents{public static readonly string[] Defaults={"Walls","Doors","Windows","Flooring","Ceiling"};
public static readonly string[] Options={"Walls","Doors","Windows","Ventilation windows","Flooring","Ceiling","Bed","Side tables","Wardrobe","Wardrobe loft","Blinds","Curtains","LCD / TV unit","Study table","Console","Sofa","Dining table and chairs","Kitchen cabinets","Window seating","Accent chair","Centre table","Dressing table","Bench / ottoman","Bookshelf / display unit","Crockery unit","Breakfast counter","Service counter","Bathroom fixtures","Vanity unit","Shoe storage","Window pelmet","AC above pelmet","Air conditioner","Partition / Room divider","Stairs","Washing area / tub","Wash basin / area"};}
