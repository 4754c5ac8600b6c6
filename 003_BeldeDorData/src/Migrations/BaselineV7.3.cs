using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using BeldeDor.Data.Terminal;

#nullable disable

namespace BeldeDor.Data.Migrations;

/// <inheritdoc />
[DbContext(typeof(TerminalDbContext))]
[Migration("20260702000000_BaselineV7")]
public partial class BaselineV7 : Migration
{
}
