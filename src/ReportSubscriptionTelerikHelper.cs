/*
 * Keeps the reporting database context given to the constructor in a private field, typed by the
 * key type TKey.
 */
using System;
using System.Data.Common;
using System.Linq.Expressions;
using System.Text.Json;
using Telerik.Reporting.Processing;
using Talrenia.Common;
using Talrenia.TelerikReporting.Data;
using Talrenia.TelerikReporting.Models;
using Talrenia.TelerikReporting.Reports;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Talrenia.TelerikReporting {
    public class ReportSubscriptionTelerikHelper<TKey> where TKey : struct, IEquatable<TKey> {

        /// <summary>
        /// Set once in the constructor and readonly afterward.
        /// </summary>
        private readonly IReportingDbContext<TKey> db;

        public ReportSubscriptionTelerikHelper(IReportingDbContext<TKey> context) {            
            db = context;
        }



    }
}
