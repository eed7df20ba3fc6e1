/*
 * Maps the model onto tables with EF Core's fluent API. Master tables are keyed by their business
 * number, and time-dependent child tables by a Guid Id plus a unique alternate key over owner and
 * validity range. Employee links to three such child tables and OrganizationUnit to one, each
 * using the owner's number as foreign key. The class is abstract, so a derived context supplies
 * the options and, with them, the database provider.
 */
using Microsoft.EntityFrameworkCore;
using SAPHub.AppDb.Model;

namespace SAPHub.AppDb;

public abstract class AppDataContext : DbContext
{
    protected AppDataContext(DbContextOptions options) : base(options)
    {
        
    }
    
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Material Master
        modelBuilder.Entity<MaterialMaster>().ToTable("Materials");
        // MaterialNo is the primary key, so each material number can appear only once.
        modelBuilder.Entity<MaterialMaster>().HasKey(x => x.MaterialNo);

        // Employee Master
        modelBuilder.Entity<Employee>().ToTable("Employees");
        modelBuilder.Entity<Employee>().HasKey(x => x.EmployeeNo);

        // Employee Personal Data
        modelBuilder.Entity<EmployeePersonData>().ToTable("EmployeePersonalData");
        modelBuilder.Entity<EmployeePersonData>().HasKey(x => x.Id);

        // This makes (EmployeeNo, FromId, ToId) unique, so one employee cannot hold two person
        // rows with the same validity range; EF Core treats alternate key columns as required.
        modelBuilder.Entity<EmployeePersonData>()
            .HasAlternateKey(x => new { x.EmployeeNo, x.FromId, x.ToId });
        
        // EmployeeNo is both part of the alternate key and the foreign key, so each row joins to
        // its employee through the same column.
        modelBuilder.Entity<EmployeePersonData>()
            .HasOne(x => x.Employee)
            .WithMany(x => x.PersonData)
            .HasForeignKey(x => x.EmployeeNo);
        
        // Employee Action Data
        modelBuilder.Entity<EmployeeActionData>().ToTable("EmployeeActionData");
        modelBuilder.Entity<EmployeeActionData>().HasKey(x => x.Id);

        modelBuilder.Entity<EmployeeActionData>()
            .HasAlternateKey(x => new { x.EmployeeNo, x.FromId, x.ToId });
        
        modelBuilder.Entity<EmployeeActionData>()
            .HasOne(x => x.Employee)
            .WithMany(x => x.ActionData)
            .HasForeignKey(x => x.EmployeeNo);

        // Employee Org Data
        modelBuilder.Entity<EmployeeOrgData>().ToTable("EmployeeOrgData");
        modelBuilder.Entity<EmployeeOrgData>().HasKey(x => x.Id);

        modelBuilder.Entity<EmployeeOrgData>()
            .HasAlternateKey(x => new { x.EmployeeNo, x.FromId, x.ToId });
        
        modelBuilder.Entity<EmployeeOrgData>()
            .HasOne(x => x.Employee)
            .WithMany(x => x.OrgData)
            .HasForeignKey(x => x.EmployeeNo);
        
        // Organization Unit
        modelBuilder.Entity<OrganizationUnit>().ToTable("OrgModelOrgUnits");
        modelBuilder.Entity<OrganizationUnit>().HasKey(x => x.OrgId);
        
        // Organization Unit Names
        modelBuilder.Entity<OrgUnitName>().ToTable("OrgModelOrgUnitNames");
        modelBuilder.Entity<OrgUnitName>().HasKey(x => x.Id);
        
        // Language is part of the key, so a unit may carry one name per language for the same
        // validity range.
        modelBuilder.Entity<OrgUnitName>()
            .HasAlternateKey(x => new { x.OrgId, x.FromId, x.ToId, x.Language });
        
        modelBuilder.Entity<OrgUnitName>()
            .HasOne(x => x.OrgUnit)
            .WithMany(x => x.Names)
            .HasForeignKey(x => x.OrgId);
        
    }
}
