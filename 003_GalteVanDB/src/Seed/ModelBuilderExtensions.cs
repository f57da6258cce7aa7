/*
 * Declares a Seed extension method on Entity Framework Core's ModelBuilder.
 */
using Microsoft.EntityFrameworkCore;

namespace GalteVan.DB.Seed
{
    public static class ModelBuilderExtensions
    {
        public static void Seed(this ModelBuilder modelBuilder)
        {
        }
    }
}
