namespace RalveVan.Coop;
