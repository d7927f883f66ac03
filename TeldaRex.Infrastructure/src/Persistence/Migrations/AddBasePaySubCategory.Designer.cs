using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using TeldaRex.Infrastructure.Persistence;

#nullable disable

namespace TeldaRex.Infrastructure.Persistence.Migrations
{
    public partial class AddBasePaySubCategory : Migration
    {
        public AddBasePaySubCategory()
        {
        }
    }
}

#pragma warning restore 612, 618
