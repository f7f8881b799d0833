/*
 * EF Core context over the five mail-related tables, talking to PostgreSQL through Npgsql. Each
 * instance reads the named connection string from the application configuration on first use, so
 * that entry must exist. EmailTemplateType is mapped too, because it is reachable through
 * EmailTemplate.
 */
using System.Configuration;
using Microsoft.EntityFrameworkCore;

namespace Jalredex.TicketingSystem.EntityModel
{
    public class Ralteto_DatabaseEntities : DbContext
    {
        public DbSet<EmailConfiguration> EmailConfigurations { get; set; }
        public DbSet<EmailTemplate> EmailTemplates { get; set; }
        public DbSet<Attachment> Attachments { get; set; }
        public DbSet<EmailHistory> EmailHistories { get; set; }
        public DbSet<Location> Locations { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.UseNpgsql(ConfigurationManager.ConnectionStrings["Ralteto_DatabaseEntities"].ConnectionString);
        }
    }
}
